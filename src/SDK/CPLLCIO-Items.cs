/*
 * The ids of CPLLCIO's configuration items. Other readers look the same items up: the sensor
 * entity reads the controls and the temperature scale back by these ids.
 */
namespace SOLNOTEC.SDK
{
    public partial class CPLLCIO
    {
        // serial page
        public const string cDevice = "com-device";
        public const string cServer = "com-server";
        public const string cBaud = "com-baud";
        public const string cDataBits = "com-databits";
        public const string cStopBits = "com-stopbits";
        public const string cParity = "com-parity";
        public const string cFlowControl = "com-flowcontrol";
        public const string cTermination = "com-termination";
        // Server Address choices: the start and end of text characters
        public const string cSTX = "\u0002";
        public const string cETX = "\u0003";

        // screen
        public const string cHome = "home";
        public const string cRoom = "room";
        public const string cClick = "click";
        public const string cFeedBack = "feedback";
        public const string cTileOnly = "tileOnly";

        // movement
        public const string cAuto = "auto";
        public const string cOpenTransition = "openTransition";
        public const string cCloseTransition = "closeTransition";
        public const string cTransition = "transition";
        public const string cType = "drapeType";
        public const string cLeft = "Left";
        public const string cRight = "Right";
        public const string cCenter = "Center";
        public const string cStop = "stop";

        // controls (the sensor entity reads these ids back)
        public const string cControlsTitle = "cover";
        public const string cControlsOpen = "openIcon";
        public const string cControlsOpenUI = "openText";
        public const string cControlsOpenFeedback = "stateFeedbackOpen";
        public const string cControlsClose = "closeIcon";
        public const string cControlsCloseUI = "closeText";
        public const string cControlsCloseFeedback = "stateFeedbackClose";
        public const string cControlsStop = "stopIcon";
        public const string cControlsStopUI = "stopText";
        public const string cControlsStopFeedback = "stateFeedbackStop";

        // polling and scale
        public const string cPolling = "polling";
        public const string cPollingSeconds = "pollingSeconds";
        public const string cTempScale = "tempScale";

        // lights and native UIs
        public const string cLight = "asLight";
        public const string cLights = "asLights";
        public const string cNativeShades = "nativeShades";
        public const string cNativeFans = "nativeFans";
        public const string cNativeSensors = "nativeSensors";
        public const string cNativePools = "nativePools";
        public const string cNativePower = "nativePower";
        public const string cNativeSecurity = "nativeSecurity";

        // lists and PIN
        public const string cListName = "listName";
        public const string cPin_Code = "pinCode";
        public const string cSecurityMask = "pinMask";
    }
}
