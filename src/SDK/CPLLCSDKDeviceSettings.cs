/*
 * The settings a driver gives a device entity: what it offers (actions, events, UI, buttons),
 * what the installer is asked, the defaults of the screen items, and the texts and icons of the
 * open and close states. The entity and its extensions read it, and write back what the
 * installer configured.
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    public class CPLLCSDKDeviceSettings
    {
        // kind of driver
        public bool isExtension;
        public bool isTesting;
        public bool isSerial;
        public bool isDevice;

        // what the entity offers
        public bool hasActions;
        public bool hasFeedbackActions;
        public bool hasEvents;
        public bool hasUi;
        public bool hasEnableDisable;
        public bool hasClick;
        public bool hasTileOnly;
        public bool hasPin;
        public bool hasHome;
        public bool hasRoom;
        public bool hasAuto;
        public bool hasClose;
        public bool hasOpen;
        public bool eatClick;
        public bool useSaveState;
        public bool useOnlyFeedback;
        public bool forceFeedback;

        // defaults of the screen items
        public bool defHome;
        public bool defRoom;
        public bool defClick;
        public bool defFeedback;
        public bool defTileOnly;
        public string defAuto = string.Empty;

        // what the installer is asked
        public bool promptPolling;
        public bool promptScreen;
        public bool promptFields;
        public bool promptAuto;
        public bool promptAutoSeconds;
        public bool promptStop;
        public bool promptTransition;
        public bool promptIcons;
        public bool promptClick;
        public bool promptPin;
        public bool promptFeedback;
        public bool promptTileOnly;

        // texts and icons
        public string coverType = string.Empty;
        public string ui = string.Empty;
        public string uiTitle = string.Empty;
        public string iconClose = string.Empty;
        public string textClose = string.Empty;
        public string uiClose = string.Empty;
        public string uiCloseFeedback = string.Empty;
        public string uiClosing = string.Empty;
        public string iconStop = string.Empty;
        public string textStop = string.Empty;
        public string uiStop = string.Empty;
        public string uiOpening = string.Empty;
        public string iconOpen = string.Empty;
        public string textOpen = string.Empty;
        public string uiOpen = string.Empty;
        public string uiOpenFeedback = string.Empty;
        public string uiAutoMinutes = string.Empty;
        public string uiAutoSeconds = string.Empty;

        // the temperature scale: the scale item's choice (Platform, Fahrenheit or Celsius) or the platform's scale
        public string tempScale = string.Empty;

        // names of the events a device can report
        public List<string> deviceEvents = new List<string>();

        /// <summary>
        /// Whether temperatures show in Celsius: the scale when it names one, else the scale the
        /// sensor measures in.
        /// </summary>
        public bool isCelsius(bool sensorIsCelsius)
        {
            if (tempScale == CPLLCSDKDeviceCore.pUnitTemperatureCelsius) return true;
            if (tempScale == CPLLCSDKDeviceCore.pUnitTemperatureFahrenheit) return false;
            return sensorIsCelsius;
        }
    }
}
