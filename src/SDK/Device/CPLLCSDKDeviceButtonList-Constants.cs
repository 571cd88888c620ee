/*
 * The constants of the button list entity: its property, action and configuration ids, its page
 * and label texts, and its log lines.
 */
namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceButtonList
    {
        // entity properties
        public const string PROPERTY_LICENSE = CPLLCSDKDeviceSensorCore.pLicensed;
        public const string PROPERTY_UI_ICON = "UIIcon";
        public const string PROPERTY_UI_LABEL = "UILabel";
        public const string PROPERTY_UI_TITLE = "UITitle";
        public const string PROPERTY_UI_PANEL = "UIPanel";
        /// <summary>
        /// The page body key is CPLLCSDKDeviceCore.stUIBody, the same key the shower and tri-state
        /// pages write their whole page into, so all of them share one body property on the owner.
        /// </summary>
        public const string PROPERTY_UI_HTML = CPLLCSDKDeviceCore.stUIBody;
        public const string PROPERTY_UI_VISIBILITY = "UIVisibility";

        // the close action and the switch
        public const string ASSIGN_CLOSE = "UIClose";
        public const string ASSIGN_ENABLE_DISABLE = "EnableDisable";

        // configuration items: the saved icon and label
        public const string SAVE_UI_ICON = "uiIcon";
        public const string SAVE_UI_LABEL = "uiLabel";
        /// <summary>
        /// The label and description texts come in pairs by name: the ICON pair describes the
        /// SAVE_UI_ICON item and the LABEL pair describes the SAVE_UI_LABEL item.
        /// </summary>
        public const string ATTRIBUTE_ICON_LABEL_UI_ICON = "Icon";
        public const string ATTRIBUTE_ICON_DESCRIPTION_UI_ICON = "Icon shown when no button gives one";
        public const string ATTRIBUTE_LABEL_LABEL_UI_LABEL = "Label";
        public const string ATTRIBUTE_LABEL_DESCRIPTION_UI_LABEL = "Label shown when no button gives one";

        // page
        public const string SAVE_UI_VISIBILITY = "hidden";
        public const string SAVE_UI_DISABLED = "Disabled";
        public const string SAVE_UI_NAME_NORMAL = "Buttons";
        public const string SAVE_UI_LAYOUT_NORMAL = "ButtonList";
        // the event key of a name with no letters or digits
        public const string EMPTY_EVENT_KEY = "Event";

        // exceptions
        public const string DEVICE_ITEM_ARGUMENT_NULL = "The list needs an item id";
        public const string DEVICE_ITEM_ARGUMENT_NAME = "item";

        // log lines
        public const string METHOD_CONSTRUCTOR = "CPLLCSDKDeviceButtonList: ";
        public const string METHOD_LINK = "CPLLCSDKDeviceButtonList.Link: ";
        public const string METHOD_LICENSE = "CPLLCSDKDeviceButtonList.licenseStateChanged: ";
        public const string METHOD_ATTRIBUTES = "CPLLCSDKDeviceButtonList.establishAttributes: ";
        public const string METHOD_RETRIEVE = ": RetrieveAttributes";
        public const string METHOD_PROPERTIES_ESTABLISH = ": Properties";
        public const string METHOD_ACTIONS_ESTABLISH = ": Actions";
        public const string METHOD_SET_ITEMS = ": setItems";
        public const string METHOD_EVENTS_ESTABLISH = ": Events";
        public const string METHOD_EXCEPTION_DEVICE_EVENT = ": Events:deviceEvent";
        public const string METHOD_HANDLE_INITIALIZATION = ": HandleInitialization";
        public const string METHOD_USE_SAVE_STATE = ": restore saved state";
        /// <summary>
        /// METHOD_UI_ICON and METHOD_UI_LABEL end in a space so that a value can follow each.
        /// Joined as prefix, name, ": icon ", icon, " label ", label, they read as one line.
        /// </summary>
        public const string METHOD_UI_ICON = ": icon ";
        public const string METHOD_UI_LABEL = " label ";
        public const string METHOD_UI_HTML_DISABLED = ": disabled page";
        public const string METHOD_UPDATE = ": update";
        public const string METHOD_UI_INITIALIZE = ": updateUIInitialize ";
        public const string METHOD_EXCEPTION_UPDATE = ": Error";
        public const string METHOD_EVENTS_ON_STATE = ": state ";
        public const string EVENT_PIN_CODE_PIN_LOCKED = ": pinLocked";
        public const string EVENT_PIN_CODE_PIN_UNLOCKED = ": pinUnLocked";
        public const string DEVICE_FAILED_BUTTON_LIST = ": Content";
        public const string DEVICE_FAILED_LINK = ": Link";
        public const string DEVICE_FAILED_ATTRIBUTES = ": Attributes";

        // formatted log lines
        public const string DEVICE_LINK = "{0}{1}: IsTesting {2}";
        public const string DEVICE_LICENSE = "{0}{1}: isLicensed {2}";
        public const string METHOD_UPDATE_LICENSE = "{0}{1}: Licensed {2}: isAvailable {3}";
        public const string ATTRIBUTES_TRIGGERED = "{0}{1}: Template {2}: HasUI {3}";
        public const string METHOD_PRESS = "{0}{1}: press {2}";
        public const string METHOD_PRESSED_AT_DEVICE = "{0}{1}: pressed at device {2}";
        public const string METHOD_GET_VALUES = "{0}{1}: getValues {2}";
        /// <summary>
        /// METHOD_DEVICE_EVENT takes five arguments ({0} to {4}). The event name is third, ahead of
        /// the two flags.
        /// </summary>
        public const string METHOD_DEVICE_EVENT = "{0}{1}: DeviceEvent: {2}: isLicensed {3}: isEnabled {4}";
        public const string HANDLE_CURRENT = "{0}{1}: hasCurrent {2}: current {3}";
        public const string HANDLE_SAVE_STATE = "{0}{1}: useSaveState {2}: initialized {3}";
        public const string METHOD_ENABLE_DISABLE_UI = "{0}{1}: EnableDisableUI {2}";
        /// <summary>
        /// METHOD_UI_HTML is the widest format here: it needs seven arguments, with the five page
        /// flags in {2} to {6}.
        /// </summary>
        public const string METHOD_UI_HTML = "{0}{1}: Home {2}: Room {3}: hasClick {4}: isTileOnly {5}: hasPin {6}";
        public const string UPDATE_UI = "{0}{1}: HasError {2}: IsInitializing {3}: IsLicensed {4}: isEnabled {5}";
        public const string METHOD_NEW_LIST = "{0}{1}: new list {2} / {3}";
        public const string EVENT_UI_ENABLE = "{0}{1}: State {2}";
        public const string EVENT_BUTTON_LIST_ON_BUTTON_PRESSED = "{0}{1}: button pressed {2}";
        /// <summary>
        /// The repeat line takes four arguments, one more than the pressed line above it.
        /// </summary>
        public const string EVENT_BUTTON_LIST_ON_BUTTON_REPEAT = "{0}{1}: button {2} repeat {3}";
        public const string EVENT_ACTIONS_UI_CLOSE = "{0}{1}: close hasClick {2}";
    }
}
