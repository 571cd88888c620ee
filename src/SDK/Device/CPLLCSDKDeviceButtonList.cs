/*
 * Presents a list of buttons as one device to its owner by combining a button-list extension with
 * a screen extension, a PIN-code extension and an optional enable/disable switch. The constructor
 * builds these parts. Link then wires their console, exception and value callbacks and pushes the
 * first UI state. The establish and retrieve methods register and reload attributes, properties,
 * actions and events through the owner. Changes from the list, the PIN code and the switch all end
 * in handleUpdateUIIcon or enableDisableUI, which write the icon, label, title, panel and HTML
 * properties inside batched updates. After initialization, saved state is restored once through a
 * timer, and device-side event names trigger owner events that were registered from the settings.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceButtonList : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Throws for a blank item, before anything is built. A later failure while building the
        /// parts is reported through onException, which no caller can have set yet, and thrown
        /// again, so no half-built list is returned.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                throw new ArgumentException(DEVICE_ITEM_ARGUMENT_NULL, DEVICE_ITEM_ARGUMENT_NAME);
            }

            try
            {
                device_ = device;
                owner_ = owner;
                settings_ = owner.Settings;

                // The switch is built only when the settings ask for it; otherwise enableDisable_
                // stays null, and every later use treats the missing switch as enabled.
                if (settings_.hasEnableDisable)
                {
                    enableDisable_ = new CPLLCSDKExtensionUIEnableDisable(owner, ASSIGN_ENABLE_DISABLE, 0);
                }

                screen_ = new CPLLCSDKExtensionUIScreen(owner, device_, settings_, 10);
                pinCode_ = new CPLLCSDKExtensionUIPinCode(owner, device_, settings_, 20);
                // newList is virtual and runs inside the constructor, so an override runs before a
                // derived constructor body; owner_ and settings_ must already be assigned, because
                // newList reads them.
                _list = newList(item, number);
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + DEVICE_FAILED_BUTTON_LIST, e);
                throw;
            }
        }

        public Action<string, Exception> onException;
        /// <summary>
        /// Hands out the console callback only while the owner is in testing mode, or when there is
        /// no owner; otherwise every onConsole?.Invoke in this class does nothing.
        /// </summary>
        public Action<string> onConsole
        {
            get
            {
                if (!(owner_?.isTesting ?? true))
                {
                    return null;
                }
                return console_;
            }
            set
            {
                console_ = value;
            }
        }

        /// <summary>
        /// Invoked during establishAttributes after the built-in attributes and before
        /// endExtension, so extra attributes join the same extension block.
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// Raised from the list's press callback after the PIN-code timer has been extended; the
        /// argument is the button index.
        /// </summary>
        public Action<int> onButtonPressed;
        /// <summary>
        /// Raised from the list's repeat callback with the button index and the repeat count,
        /// without touching the PIN-code timer.
        /// </summary>
        public Action<int, int> onButtonRepeat;

        /// <summary>
        /// These pass-through properties forward to the list; when no list exists, the getters
        /// return null, false or 0 and the setters are ignored.
        /// </summary>
        public string[] Parameters
        {
            get { return _list?.Parameters; }
            set 
            {
                if (_list != null)
                {
                    _list.Parameters = value;
                }
            }
        }

        public string Example
        {
            get { return _list?.Example; }
            set 
            {
                if (_list != null)
                {
                    _list.Example = value;
                }
            }
        }

        /// <summary>
        /// Null when no list exists; getValues reads the same collection.
        /// </summary>
        public List<string[]> Values {  get { return _list?.Values; } }
        public bool fromDevice
        {
            get { return _list?.fromDevice ?? false; }
            set
            {
                if (_list != null)
                {
                    _list.fromDevice = value;
                }
            }
        }
        public bool hasKeys
        {
            get { return _list?.hasKeys ?? false; }
            set 
            {
                if (_list != null)
                {
                    _list.hasKeys = value;
                }
            }
        }
        public int Repeat
        {
            get { return _list?.Repeat ?? 0; }
            set 
            {
                if (_list != null)
                {
                    _list.Repeat = value;
                }
            }
        }
        public string RepeatName
        {
            get { return _list?.RepeatName; }
            set 
            {
                if (_list != null)
                {
                    _list.RepeatName = value;
                }
            }
        }

        private Action<string> console_;
        private SOLNOTECListButtonsDevice device_;
        private ICPLLCOwner owner_;
        private CPLLCSDKDeviceSettings settings_;
        private CPLLCSDKExtensionUIScreen screen_ { get; set; }
        private CPLLCSDKExtensionUIEnableDisable enableDisable_ { get; set; }
        private CPLLCSDKExtensionUIPinCode pinCode_ { get; set; }
        protected CPLLCSDKExtensionUIButtonList _list { get; set; }
        /// <summary>
        /// Saved icon and label read by RetrieveAttributes; they are the fallbacks whenever the
        /// list reports no icon or label of its own.
        /// </summary>
        private string icon_ { get; set; } = String.Empty;
        private string label_ { get; set; } = String.Empty;
        /// <summary>
        /// Ensures that the saved-state restore is scheduled at most once per instance.
        /// </summary>
        private bool useSaveStateInitialized_ { get; set; }
        private SOLNOTECTimer useSaveStateTimer_ { get; set; }
        /// <summary>
        /// Keys of the owner events this device created, so establishEvents can remove them before
        /// rebuilding and deviceEvent triggers only these.
        /// </summary>
        private readonly List<string> eventsClear_ = new List<string>();

        internal SOLNOTECListButtonsDevice GetDevice()
        {
            return device_;
        }

        internal void SetDevice(SOLNOTECListButtonsDevice device)
        {
            device_ = device;
        }

        internal ICPLLCOwner GetOwner()
        {
            return owner_;
        }

        internal void SetOwner(ICPLLCOwner owner)
        {
            owner_ = owner;
        }

        internal CPLLCSDKDeviceSettings GetSettings()
        {
            return settings_;
        }

        internal void SetSettings(CPLLCSDKDeviceSettings settings)
        {
            settings_ = settings;
        }

        #region IDisposable
        /// <summary>
        /// Releases the restore timer before the list that its callback restores, then the other
        /// parts; every part is checked for null because construction can fail part way.
        /// </summary>
        public void Dispose()
        {
            useSaveStateTimer_?.Dispose();
            enableDisable_?.Dispose();
            screen_?.Dispose();
            pinCode_?.Dispose();
            _list?.Dispose();
        }
        #endregion

        #region ICPLLCDevice
        /// <summary>
        /// Link to API events
        /// </summary>
        public void Link()
        {
            try
            {
                // Order matters: the switch (or a forced enabled layout) comes first, then the
                // screen, the PIN code and the list, and the first UI push comes last, once every
                // callback is in place.
                onConsole?.Invoke(string.Format(DEVICE_LINK, METHOD_LINK, device_.Name, settings_.isTesting));

                if (enableDisable_ != null)
                {
                    // The child parts receive console_ directly, so their logging is not tied to
                    // this class's testing check.
                    enableDisable_.onConsole = console_;
                    enableDisable_.onException += onException;
                    enableDisable_.onValueChanged += uiEnableDisableChanged;
                }
                else
                {
                    // Without a switch the page is always built in its enabled layout.
                    enableDisableUI(true);
                }

                screen_.onConsole = console_;
                screen_.onException += onException;

                pinCode_.onConsole = console_;
                pinCode_.onException += onException;
                pinCode_.Link(settings_.isTesting);
                pinCode_.onPinLocked += pinCode_onPinLocked;
                pinCode_.onPinUnLocked += pinCode_onPinUnLocked;

                _list.onConsole = console_;
                _list.onException += onException;
                _list.Link(settings_.isTesting);
                // The list callbacks are assigned rather than added, so this device is their only
                // receiver.
                _list.onButtonPressed = buttonList_onButtonPressed;
                _list.onButtonRepeat = buttonList_onButtonRepeat;
                _list.onStateChanged = buttonList_onStateChanged;

                // updateUIInitialize sets owner_.isInitialized, so the call to updateUI right
                // after it skips its own initialization branch.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + DEVICE_FAILED_LINK, e);
            }
        }

        /// <summary>
        /// This method is called when the license state for the device is changed.
        /// </summary>
        /// <param name="state">State of the license</param>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format(DEVICE_LICENSE, METHOD_LICENSE, device_.Name, state));
            // Delegates the license state to updateLicense, which combines it with the device's
            // availability before writing it.
            updateLicense(state);
        }

        private void updateLicense(bool state)
        {
            onConsole?.Invoke(string.Format(METHOD_UPDATE_LICENSE, METHOD_CONSTRUCTOR, device_.Name, state, device_.isAvailable));
            // Does nothing until establishProperties has created the license property.
            if (!owner_.Properties.ContainsKey(PROPERTY_LICENSE))
            {
                return;
            }

            // The shown license is true only when both conditions hold; for example, state true
            // with the device unavailable writes false.
            ((SOLNOTECProperty<bool>)owner_.Properties[PROPERTY_LICENSE]).Value = state && device_.isAvailable;
        }
        #endregion

        #region ICPLLCDeviceExtension
        #region attributes
        /// <summary>
        /// Establish attributes with passed on evaluation function
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format(ATTRIBUTES_TRIGGERED, METHOD_ATTRIBUTES, device_.Name, owner_.isTesting, settings_.hasUi));

                // Every attribute registration must sit between beginExtension and endExtension;
                // endExtension receives the caller's func.
                owner_.beginExtension(true, false);
                screen_.establishAttributes();
                pinCode_.establishAttributes();
                // The saved icon defaults to settings_.iconClose and the saved label to an empty
                // string; RetrieveAttributes reads both back by the same keys.
                owner_.io.addString(SAVE_UI_ICON, ATTRIBUTE_ICON_LABEL_UI_ICON, ATTRIBUTE_ICON_DESCRIPTION_UI_ICON, settings_.iconClose, false, false);
                owner_.io.addString(SAVE_UI_LABEL, ATTRIBUTE_LABEL_LABEL_UI_LABEL, ATTRIBUTE_LABEL_DESCRIPTION_UI_LABEL, String.Empty, false, false);
                _list.establishAttributes();
                enableDisable_?.establishAttributes();
                addAttributes?.Invoke();
                owner_.endExtension(func);
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + DEVICE_FAILED_ATTRIBUTES, e);
            }
        }

        /// <summary>
        /// Load attributes from source (settings)
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_RETRIEVE);

            // The PIN code is read first so that settings_.hasPin is current before
            // enableDisableUI below builds the HTML header that uses it.
            pinCode_?.retrieveAttributes();
            settings_.hasPin = pinCode_?.hasPinCode ?? false;

            screen_?.retrieveAttributes();

            icon_ = owner_.io.getString(SAVE_UI_ICON);
            label_ = owner_.io.getString(SAVE_UI_LABEL);
            // An empty saved icon falls back to iconClose, the same value the attribute was given
            // as its default.
            if (String.IsNullOrEmpty(icon_))
            {
                icon_ = settings_.iconClose;
            }

            _list.retrieveAttributes();
            enableDisable_?.retrieveAttributes();
            // Rebuilds the page for the retrieved switch state; the enabled path also re-applies
            // the icon and label.
            if (enableDisable_ != null)
            {
                enableDisableUI(enableDisable_.State);
            }
            else
            {
                enableDisableUI(true);
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// Establish properties
        /// </summary>
        public void establishProperties()
        {
            /// UI interface properties
            try
            {
                onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_PROPERTIES_ESTABLISH);
                // The base UI and main properties are created before the license property and the
                // parts, because later updates cast these entries by key.
                owner_.Base.establishPropertiesUI();
                owner_.Base.establishPropertiesMain();
                // Creates the license property with the value true; updateLicense later overwrites
                // it with license and availability combined.
                owner_.Properties[PROPERTY_LICENSE] = new SOLNOTECProperty<bool>(owner_, PROPERTY_LICENSE, null, null, null, null, false, true, false, null, null, null, null, null) { Value = true };
                enableDisable_?.establishProperties();
                pinCode_?.establishProperties();
                _list?.establishProperties();
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_PROPERTIES_ESTABLISH, e);
            }
        }

        #endregion

        #region actions
        /// <summary>
        /// Establish device actions
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_ACTIONS_ESTABLISH);

            enableDisable_?.establishActions();
            pinCode_?.establishActions();
            _list?.establishActions();

            // Registers the close action; its handler advances the list only when click mode is
            // set.
            SOLNOTECAction.UI(owner_, ASSIGN_CLOSE).onExecuted += UIClose_onExecuted;
        }

        #endregion

        #region methods
        public void setItems(IEnumerable<string[]> items, IEnumerable<string> keys = null)
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_SET_ITEMS);
            // Forwards the rows, with optional keys, to the list; nothing happens when no list
            // exists.
            _list?.setItems(items, keys);
        }

        public void press(int index)
        {
            onConsole?.Invoke(string.Format(METHOD_PRESS, METHOD_CONSTRUCTOR, device_.Name, index));
            // Forwards a press to the list by index; the list's own press callback then reaches
            // buttonList_onButtonPressed.
            _list?.press(index);
        }

        public void pressedAtDevice(int index)
        {
            onConsole?.Invoke(string.Format(METHOD_PRESSED_AT_DEVICE, METHOD_CONSTRUCTOR, device_.Name, index));
            // Passes on a press that was reported from the device side, as distinct from press
            // above.
            _list?.pressedAtDevice(index);
        }

        public string[] getValues(int index)
        {
            onConsole?.Invoke(string.Format(METHOD_GET_VALUES, METHOD_CONSTRUCTOR, device_.Name, index));
            List<string[]> values = _list?.Values;
            // Indexes outside the list give an empty array rather than throwing; with 3 rows,
            // index 3 or -1 returns an empty array.
            if ((values == null) || (index < 0) || (index >= values.Count))
            {
                return new string[] { };
            }
            return values[index];
        }
        #endregion

        #region events
        /// <summary>
        /// Establish events
        /// </summary>
        public void establishEvents()
        {
            /// UI interface events
            try
            {
                onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_EVENTS_ESTABLISH);

                /// All native and custom available events
                enableDisable_?.establishEvents();
                pinCode_?.establishEvents();

                // Events added earlier are removed before the hasEvents check, so turning events
                // off also clears those already registered.
                foreach (string key in eventsClear_)
                {
                    SOLNOTECEvent.Remove(owner_, key);
                }
                eventsClear_.Clear();

                /// Do nothing if device events are not enabled
                if (!settings_.hasEvents)
                {
                    return;
                }

                _list?.establishEvents();
                // A null event list counts as empty.
                foreach (string name in settings_.deviceEvents ?? new List<string>())
                {
                    // Names are reduced to alphanumeric keys; a name whose key equals
                    // EMPTY_EVENT_KEY is skipped, and two names that reduce to the same key are
                    // registered once, under the first name.
                    string key = CPLLCSDKDeviceRelay.ToAlphanumeric(name);
                    if (key == EMPTY_EVENT_KEY)
                    {
                        continue;
                    }

                    if (!eventsClear_.Contains(key))
                    {
                        owner_.Events[key] = new SOLNOTECEvent(owner_, key, name, true);
                        eventsClear_.Add(key);
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_EVENTS_ESTABLISH, e);
            }
        }

        public bool deviceEvent(string name)
        {
            onConsole?.Invoke(string.Format(METHOD_DEVICE_EVENT, METHOD_CONSTRUCTOR, device_.Name, name, owner_.isLicensed, owner_.isEnabled));
            try
            {
                // Events are refused while the owner is unlicensed or disabled, or while the
                // switch is off; when there is no switch it counts as on.
                if ((!owner_.isLicensed) || (!owner_.isEnabled) || (!(enableDisable_?.State ?? true)))
                {
                    return false;
                }
                string key = CPLLCSDKDeviceRelay.ToAlphanumeric(name);
                // Only keys that this device registered and that are still present in the owner's
                // events are triggered; the method returns true only after a trigger.
                if ((!eventsClear_.Contains(key)) || (!owner_.Events.ContainsKey(key)))
                {
                    return false;
                }

                owner_.Events[key].Trigger();
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_EXCEPTION_DEVICE_EVENT, e);
            }
            return false;
        }
        #endregion

        #region updates
         /// <summary>
        /// Handle the initialization
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_HANDLE_INITIALIZATION);
                // Restores the current selection, then the icon and label, and only then schedules
                // the saved-state restore.
                handleCurrentInitialization();
                handleUpdateUIIcon();
                handleUseSaveStateWorkAround();
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_HANDLE_INITIALIZATION, e);
            }
        }

        private void handleCurrentInitialization()
        {
            onConsole?.Invoke(string.Format(HANDLE_CURRENT, METHOD_CONSTRUCTOR, device_.Name, device_.hasCurrent, device_.current));
            // A negative current value means no current button, so nothing is shown.
            if ((device_.hasCurrent) && (device_.current >= 0))
            {
                _list?.showCurrent(device_.current);
            }
        }

        private void handleUseSaveStateWorkAround()
        {
            onConsole?.Invoke(string.Format(HANDLE_SAVE_STATE, METHOD_CONSTRUCTOR, device_.Name, settings_.useSaveState, useSaveStateInitialized_));
            // Skipped when saved state is off, when a restore was already scheduled, or when there
            // is no list to restore.
            if ((!settings_.useSaveState) || (useSaveStateInitialized_) || (_list == null))
            {
                return;
            }

            // The flag is set before the timer is created, so a repeated initialization cannot
            // schedule a second restore.
            useSaveStateInitialized_ = true;
            // The timer is kept in a field so that Dispose can release it; when it elapses,
            // useSaveStateTimer_elapsed calls the list's restore.
            useSaveStateTimer_ = new SOLNOTECTimer(useSaveStateTimer_elapsed, 5, false, false);
        }

        private void useSaveStateTimer_elapsed()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_USE_SAVE_STATE);
            _list?.restore();
        }

        private void handleUpdateUIIcon()
        {
            // The list's icon and label win over the saved ones; for example, if the list gives no
            // label and the saved label is set, the saved label is used.
            string icon = _list?.getIcon();
            string label = _list?.getLabel();
            if (String.IsNullOrEmpty(icon))
            {
                icon = icon_;
            }
            if (String.IsNullOrEmpty(label))
            {
                label = label_;
            }
            // While the switch is off, the label and title keep the disabled text.
            if (enableDisable_?.State == false)
            {
                label = SAVE_UI_DISABLED;
            }

            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_UI_ICON + icon + METHOD_UI_LABEL + label);
            // The four writes are batched together; the title mirrors the label, while the panel
            // uses panelLabel, which ignores the list's label.
            using (owner_.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_ICON]).Value = icon;
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_LABEL]).Value = label;
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_TITLE]).Value = label;
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_PANEL]).Value = panelLabel();
            }
        }

        private string panelLabel()
        {
            // The panel shows the saved label when there is one and falls back to
            // settings_.uiTitle otherwise.
            if (!String.IsNullOrEmpty(label_))
            {
                return label_;
            }
            return settings_.uiTitle;
        }

        /// <summary>
        /// Control enable-disable button
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format(METHOD_ENABLE_DISABLE_UI, METHOD_CONSTRUCTOR, device_.Name, state));
            // Disabled mode builds an empty page, sets the visibility value and shows
            // SAVE_UI_DISABLED as both label and title.
            string uiHtml = state ? uiHtmlNormal() : uiHtmlDisabled();
            string uiVisibility = state ? String.Empty : SAVE_UI_VISIBILITY;
            string uiLabel = state ? label_ : SAVE_UI_DISABLED;

            using (owner_.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_HTML]).Value = uiHtml;
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_VISIBILITY]).Value = uiVisibility;
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_LABEL]).Value = uiLabel;
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_TITLE]).Value = uiLabel;
            }
            // Only the enabled path re-applies the icon and label, so the label_ written above can
            // then be replaced by the list's label.
            if (state)
            {
                handleUpdateUIIcon();
            }
        }

        private string uiHtmlNormal()
        {
            onConsole?.Invoke(string.Format(METHOD_UI_HTML, METHOD_CONSTRUCTOR, device_.Name, settings_.hasHome, settings_.hasRoom, settings_.hasClick, settings_.hasTileOnly, settings_.hasPin));
            // One item is wrapped in a button group; zero, more than one or no list uses a control
            // group. A null part adds nothing to the concatenated HTML.
            bool single = (_list?.Count ?? 0) == 1;
            return CPLLCSDKUIX.uiHeader(settings_.hasHome, settings_.hasRoom, settings_.hasClick, settings_.hasTileOnly, settings_.hasPin) +
                CPLLCSDKUIX.uiPageBegin(SAVE_UI_NAME_NORMAL, true) +
                    pinCode_?.createUI(15) +
                    (single ? CPLLCSDKUIX.uiButtonGroupBegin(SAVE_UI_LAYOUT_NORMAL, 12) : CPLLCSDKUIX.uiControlGroupBegin(SAVE_UI_LAYOUT_NORMAL, 12)) +
                        _list?.createUI(15) +
                    (single ? CPLLCSDKUIX.uiButtonGroupEnd(12) : CPLLCSDKUIX.uiControlGroupEnd(12)) +
                CPLLCSDKUIX.uiPageEnd() +
            CPLLCSDKUIX.uiFooter(String.Empty);
        }

        private string uiHtmlDisabled()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_UI_HTML_DISABLED);
            // The disabled page passes only the home and room flags to the header and contains no
            // PIN code or buttons.
            return CPLLCSDKUIX.uiHeader(settings_.hasHome, settings_.hasRoom) +
                CPLLCSDKUIX.uiPageBegin(SAVE_UI_NAME_NORMAL, true) +
                CPLLCSDKUIX.uiPageEnd() +
            CPLLCSDKUIX.uiFooter(String.Empty);
        }

        /// <summary>
        /// Synchronize state of all properties for structure
        /// </summary>
        public void update()
        {
            // Refreshes the license property, then runs the same UI synchronization as updateUI.
            updateLicense(owner_.isLicensed);
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_UPDATE);
            updateUI();
        }

        /// <summary>
        /// Synchronize state of properties for UI
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_UI_INITIALIZE + settings_.uiTitle);
            using (owner_.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner_.Properties[PROPERTY_UI_PANEL]).Value = settings_.uiTitle;
                enableDisable_?.initializeUI();
                pinCode_?.initializeUI();
                _list?.initializeUI();
            }
            handleUpdateUIIcon();
            // Marks the owner initialized so that updateUI does not repeat this method.
            owner_.isInitialized = true;
            return;
        }

        /// <summary>
        /// Synchronize state of HTML for UI
        /// </summary>
        public void updateUI()
        {
            // The license property is refreshed before the guards, so it updates even while the
            // device has an error, is initializing or is unlicensed.
            updateLicense(owner_.isLicensed);
            try
            {
                onConsole?.Invoke(string.Format(UPDATE_UI, METHOD_CONSTRUCTOR, device_.Name, owner_.Base._hasError, owner_.initializing, owner_.isLicensed, owner_.isEnabled));
                if ((owner_.Base._hasError) || (owner_.initializing) || (!owner_.isLicensed))
                {
                    return;
                }

                // Runs the one-time initialization here when Link has not done it.
                if (!owner_.isInitialized)
                {
                    updateUIInitialize();
                }

                using (owner_.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    pinCode_?.updateUI(true, true);
                }
                // Re-applies the device's current button after each PIN-code update.
                handleCurrentInitialization();

                return;
            }
            catch (Exception e)
            {
                onException?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_EXCEPTION_UPDATE, e);
            }
        }

        #endregion
        #endregion

        #region methods
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(METHOD_NEW_LIST, METHOD_CONSTRUCTOR, device_.Name, item, number));
            // The list takes its cover type from the settings; an override can return a different
            // list, as long as it does not rely on fields set later in the constructor.
            return new CPLLCSDKExtensionUIButtonList(owner_, settings_.coverType, 100, item, number);
        }
        #endregion

        #region events
        /// Host has been enabled or disabled (or state-changed)
        private void uiEnableDisableChanged(bool state)
        {
            onConsole?.Invoke(string.Format(EVENT_UI_ENABLE, METHOD_CONSTRUCTOR, device_.Name, state));
            // Every switch change rebuilds the page HTML for the new state.
            enableDisableUI(state);
        }

        private void pinCode_onPinLocked()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + EVENT_PIN_CODE_PIN_LOCKED);
            // hasPin is refreshed so that the next HTML build shows the right header; only the
            // icon and label are re-applied here.
            settings_.hasPin = pinCode_.hasPinCode;
            handleUpdateUIIcon();
        }

        private void pinCode_onPinUnLocked()
        {
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + EVENT_PIN_CODE_PIN_UNLOCKED);
            settings_.hasPin = pinCode_.hasPinCode;
            handleUpdateUIIcon();
        }

        private void buttonList_onButtonPressed(int index)
        {
            onConsole?.Invoke(string.Format(EVENT_BUTTON_LIST_ON_BUTTON_PRESSED, METHOD_CONSTRUCTOR, device_.Name, index));
            // Each press extends the PIN-code timer before the press is forwarded; repeats do not
            // extend it.
            pinCode_?.timerExtend();
            onButtonPressed?.Invoke(index);
        }

        private void buttonList_onButtonRepeat(int index, int repeat)
        {
            onConsole?.Invoke(string.Format(EVENT_BUTTON_LIST_ON_BUTTON_REPEAT, METHOD_CONSTRUCTOR, device_.Name, index, repeat));
            onButtonRepeat?.Invoke(index, repeat);
        }

        private void buttonList_onStateChanged(string label, string icon)
        {
            // The label and icon arguments are only logged; handleUpdateUIIcon reads the current
            // values from the list itself.
            onConsole?.Invoke(METHOD_CONSTRUCTOR + device_.Name + METHOD_EVENTS_ON_STATE + label + METHOD_UI_LABEL + icon);
            handleUpdateUIIcon();
        }

        private void UIClose_onExecuted(string args, IDictionary<string, DriverEntityValue> data)
        {
            onConsole?.Invoke(string.Format(EVENT_ACTIONS_UI_CLOSE, METHOD_CONSTRUCTOR, device_.Name, settings_.hasClick));
            // Without click mode the close action does nothing; with it, the list moves to its
            // next item.
            if (!settings_.hasClick)
            {
                return;
            }

            _list?.next();
        }
        #endregion
    }
}
