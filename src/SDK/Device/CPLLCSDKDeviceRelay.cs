/*
 * Presents a relay device as a control-panel entity, composing optional enable/disable, screen,
 * PIN, toggle and text-list extensions around one device and owner. The host drives a lifecycle:
 * construction picks which extensions exist, establishAttributes/RetrieveAttributes handle
 * configuration, establishProperties/Actions/Events register the entity surface, Link wires
 * callbacks, and handleInitialization starts polling. After that, update and updateUI push device
 * state into the toggle, the caption properties and the status lines. Toggle changes flow back to
 * the device as close/open commands. Anything that acts on the device is gated on the license, the
 * owner's enabled flag, the optional switch and device availability.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Owns the extension objects and the custom-event list for a single relay device. It also
    /// shares the owner's Settings object and writes to it, for example to hasPin.
    /// </summary>
    public class CPLLCSDKDeviceRelay : ICPLLCDevice, ICPLLCDeviceExtension, ICPLLCDevicePage
    {
        /// <summary>
        /// Returns the stored delegate only while the owner is in testing mode, or when there is no
        /// owner, so the class's own log lines go quiet in normal operation. Extensions are handed
        /// mOnConsole directly, so they receive the delegate regardless of testing mode.
        /// </summary>
        public Action<string> onConsole { get => ownerExtension?.isTesting ?? true ? mOnConsole : null; set => mOnConsole = value; }
        private Action<string> mOnConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Hook the host can set to add extra attributes; establishAttributes calls it after the
        /// built-in extensions and before the configuration is closed.
        /// </summary>
        public Action addAttributes;

        private SOLNOTECRelayDevice mDevice;
        private ICPLLCOwner ownerExtension;
        private CPLLCSDKDeviceSettings Settings;

        private CPLLCSDKExtensionUIScreen extScreen;
        private CPLLCSDKExtensionUIEnableDisable extEnableDisable;
        private CPLLCSDKExtensionUIPinCode extPin;
        private CPLLCSDKExtensionUIToggle extToggle;
        private CPLLCSDKExtensionUITextList extText;

        /// <summary>
        /// Created only in click-eating mode, together with extText, so code that touches it
        /// assumes extText is also present.
        /// </summary>
        private BatterySyncHandler battery;
        private CPLLCSDKUIXButton closeButton;
        private CPLLCSDKUIXButton openButton;

        /// <summary>
        /// Builds the close and open buttons first because the toggle extension takes them as
        /// arguments. The optional parts depend on the settings: the enable/disable switch is built
        /// only when hasEnableDisable is set, and the text list and status binder only when
        /// eatClicks() is true.
        /// </summary>
        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device)
        {
            try
            {
                mDevice = device;
                ownerExtension = owner;
                Settings = owner.Settings;
                closeButton = CPLLCSDKUIX.closeButton(Settings);
                openButton = CPLLCSDKUIX.openButton(Settings);

                if (Settings.hasEnableDisable)
                {
                    extEnableDisable = new CPLLCSDKExtensionUIEnableDisable(ownerExtension, "EnableDisable", 0);
                }

                extScreen = new CPLLCSDKExtensionUIScreen(ownerExtension, mDevice, Settings, 10);
                extPin = new CPLLCSDKExtensionUIPinCode(ownerExtension, mDevice, Settings, 20);
                extToggle = new CPLLCSDKExtensionUIToggle(ownerExtension, mDevice, Settings, 100, closeButton, openButton, false);

                if (eatClicks())
                {
                    extText = new CPLLCSDKExtensionUITextList(ownerExtension, "DeviceClick", 120, 2);
                    battery = new BatterySyncHandler(ownerExtension, mDevice);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Content", e);
            }
        }

        /// <summary>Where the page's log lines and exceptions go, as a wrapper hands them over.</summary>
        public void setOutput(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
        }

        internal SOLNOTECRelayDevice GetDevice()
        {
            return mDevice;
        }

        /// <summary>
        /// Only replaces this class's reference; the extensions built in the constructor were given
        /// the earlier device, and nothing here passes the new one to them.
        /// </summary>
        internal void SetDevice(SOLNOTECRelayDevice device)
        {
            mDevice = device;
        }

        internal ICPLLCOwner GetOwner()
        {
            return ownerExtension;
        }

        internal void SetOwner(ICPLLCOwner owner)
        {
            ownerExtension = owner;
        }

        internal CPLLCSDKDeviceSettings GetSettings()
        {
            return Settings;
        }

        internal void SetSettings(CPLLCSDKDeviceSettings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// True only when no actions or feedback actions are configured and eatClick is set. In
        /// that case the tile shows read-only text lines instead of the toggle.
        /// </summary>
        private bool eatClicks()
        {
            return !Settings.hasActions && !Settings.hasFeedbackActions && Settings.eatClick;
        }

        /// <summary>
        /// Stops the owner's polling, which handleInitialization started, before disposing the
        /// extensions. The null-conditional calls cover optional parts and a constructor that
        /// failed partway.
        /// </summary>
        public void Dispose()
        {
            ownerExtension.stopPolling();
            extEnableDisable?.Dispose();
            extScreen?.Dispose();
            extPin?.Dispose();
            extToggle?.Dispose();
            extText?.Dispose();
        }

        public const string ceDevice = "ceDevice";

        /// <summary>
        /// Tracks the sanitized names of custom events this instance registered, so they can be
        /// removed on re-registration and so deviceEvent triggers only those events.
        /// </summary>
        private List<string> customEvents = new List<string>();

        /// <summary>
        /// Initialize the device extension. Create the UIs and services.
        /// </summary>
        public void Link()
        {
            // Subscribes to each extension before or around its Link call, seeds the toggle with
            // the device's current isOn value, then builds the initial UI.
            try
            {
                onConsole?.Invoke(string.Format("{0}{1}: IsTesting {2}", "CPLLCSDKDeviceRelay: ", mDevice.Name, Settings.isTesting));
                if (extEnableDisable != null)
                {
                    extEnableDisable.onConsole = mOnConsole;
                    extEnableDisable.onException += onException;
                    extEnableDisable.onValueChanged += extEnableDisable_enableDisableChanged;
                }
                else
                {
                    // Without an enable/disable switch the entity can never be disabled, so the
                    // enabled UI is built immediately.
                    enableDisableUI(true);
                }

                extScreen.onConsole = mOnConsole;
                extScreen.onException += onException;

                extPin.onConsole = mOnConsole;
                extPin.onException += onException;
                extPin.Link(Settings.isTesting);
                extPin.onPinLocked += extPin_pinLocked;
                extPin.onPinUnLocked += extPin_pinUnLocked;

                extToggle.onConsole = mOnConsole;
                extToggle.onException += onException;
                extToggle.onButtonPressed += extToggle_buttonPressed;
                extToggle.onStateChanged += extToggle_stateChanged;
                extToggle.onValueChanged += extToggle_valueChanged;
                extToggle.Link(Settings.isTesting);
                // Seeds the toggle with the relay's current on/off state so the first render
                // matches the device.
                extToggle.setValue(mDevice.isOn);

                // extText and battery are created together, so checking one guards both.
                if (extText != null)
                {
                    extText.onConsole = mOnConsole;
                    extText.onException = onException;
                    extText.Link(Settings.isTesting);
                    battery.SetConsole(mOnConsole);
                    battery.ExceptionSink = onException;
                }
                // Initialization runs first so that updateUI, which returns early until
                // isInitialized is set, can go ahead.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Link", e);
            }
        }

        /// <summary>
        /// Entry point for license changes from the driver; the shared helper also folds in device
        /// availability.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0}{1}: isLicensed {2}", "CPLLCSDKDeviceRelay: ", mDevice.Name, state));
            updateLicense(state);
        }

        /// <summary>
        /// Occurs from the driver and within the device
        /// </summary>
        /// <param name="state"></param>
        private void updateLicense(bool state)
        {
            // Sets EntityIsLicensed to the license state AND device availability. For example,
            // licensed but unavailable gives false. It returns quietly until establishProperties
            // has registered the property.
            onConsole?.Invoke(string.Format("{0}{1}: SOLNOTECDevice.Licensed {2}: SOLNOTECDevice.isAvailable {3}", "CPLLCSDKDeviceRelay: ", mDevice.Name, state, mDevice.isAvailable));
            if (!ownerExtension.Properties.ContainsKey("EntityIsLicensed")) { return; }
            ((SOLNOTECProperty<bool>)ownerExtension.Properties["EntityIsLicensed"]).Value = (state && mDevice.isAvailable);
        }

        /// <summary>
        /// This is the beginning of the device. This is where the Send mechanisms are established from the UI. This is not where the events and actions of the device are established, that occurs in the gui section
        /// </summary>
        /// <param name="func"></param>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            // Extension attributes are collected between the owner's beginExtension and
            // endExtension calls; endExtension passes them to the configuration callback, so every
            // addition must happen before it.
            try
            {
                onConsole?.Invoke(string.Format("{0}{1}: Template {2}: HasUI {3}", "CPLLCSDKDeviceRelay: ", mDevice.Name, ownerExtension.isTesting, Settings.hasUi));
                ownerExtension.beginExtension();

                extScreen.establishAttributes();
                extPin.establishAttributes();
                extToggle.establishAttributes();
                extEnableDisable?.establishAttributes();
                if (Settings.promptPolling)
                {
                    // Polling attributes are added only when the settings request them.
                    ownerExtension.pollingExtension();
                }
                addAttributes?.Invoke();
                ownerExtension.endExtension(func);
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Attributes", e);
            }
        }

        /// <summary>
        /// Reads the PIN attributes first and copies hasPinCode into Settings.hasPin, because
        /// enableDisableUI later builds the header from Settings.hasPin. A missing PIN extension
        /// counts as no PIN.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": RetrieveAttributes");
            extPin?.retrieveAttributes();
            Settings.hasPin = extPin?.hasPinCode == true;
            extScreen?.retrieveAttributes();
            extToggle.retrieveAttributes();
            extEnableDisable?.retrieveAttributes();
            // With a switch present, the UI is rebuilt from its retrieved state; without one, Link
            // already built the enabled UI.
            if (extEnableDisable != null)
            {
                enableDisableUI(extEnableDisable.State);
            }
        }

        public void establishProperties()
        {
            // Base UI and main properties are registered before EntityIsLicensed, which starts as
            // true, and before the extension properties. updateLicense does nothing until
            // that property exists.
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Properties");
                ownerExtension.Base.establishPropertiesUI();
                ownerExtension.Base.establishPropertiesMain();
                ownerExtension.Properties["EntityIsLicensed"] = new SOLNOTECProperty<bool>(ownerExtension, "EntityIsLicensed") { Value = true };

                extEnableDisable?.establishProperties();
                extPin?.establishProperties();
                extToggle?.establishProperties();
                extText?.establishProperties();
                battery?.RegisterProperties();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Properties", e);
            }
        }

        public void establishActions()
        {
            onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Actions");
            extEnableDisable?.establishActions();
            extPin?.establishActions();
            extToggle?.establishActions();
        }

        public void establishEvents()
        {
            // Enable/disable and PIN events are always registered. Toggle events and custom device
            // events are registered only when Settings.hasEvents is true.
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Events");
                extEnableDisable?.establishEvents();
                extPin?.establishEvents();

                // Removes the custom events from any earlier call, so calling this again after a
                // settings change leaves no stale events behind.
                foreach (string key in customEvents)
                {
                    SOLNOTECEvent.Remove(ownerExtension, key);
                }
                customEvents.Clear();
                // Runs before the hasEvents early return so the battery event is switched off as
                // well as on.
                battery?.ToggleBatteryEvent(Settings.hasEvents);

                if (!Settings.hasEvents)
                {
                    return;
                }

                extToggle?.establishEvents();

                if (Settings.deviceEvents != null)
                {
                    foreach (string name in Settings.deviceEvents)
                    {
                        // Names are sanitized into event keys, while the original text stays as
                        // the display name. The bare prefix "Event" means the name had no letters
                        // or digits, for example "!!", and is skipped. Names that collide after
                        // sanitizing keep only the first: "Door Open" and "Door-Open" both become
                        // "EventDoorOpen".
                        var eventName = ToAlphanumeric(name);
                        if (eventName == "Event") { continue; }
                        if (customEvents.Contains(eventName)) { continue; }

                        ownerExtension.Events[eventName] = new SOLNOTECEvent(ownerExtension, eventName, name, true);
                        customEvents.Add(eventName);
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Events", e);
            }
        }

        /// <summary>
        /// Builds an event key by putting "Event" in front of the letters and digits of the name,
        /// where Unicode letters count. For example, "Gate #2" becomes "EventGate2". A null name
        /// gives "Event".
        /// </summary>
        internal static string ToAlphanumeric(string name)
        {
            StringBuilder builder = new StringBuilder("Event");
            foreach (char c in name ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns true only when an event was triggered. Unlicensed, owner disabled, switch off,
        /// an unknown name or an exception all return false. A missing switch counts as on, because
        /// a null State is not equal to false.
        /// </summary>
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke(string.Format("{0}{1}: DeviceEvent: {2}: isLicensed {3}: isEnabled {4}", "CPLLCSDKDeviceRelay: ", mDevice.Name, name, ownerExtension.isLicensed, ownerExtension.isEnabled));
            try
            {
                if (!ownerExtension.isLicensed || !ownerExtension.isEnabled || extEnableDisable?.State == false)
                {
                    return false;
                }

                var eventName = ToAlphanumeric(name);
                // Only events this instance registered, and which the owner still holds, are
                // triggered; others with the same key are ignored.
                if (!customEvents.Contains(eventName) || !ownerExtension.Events.ContainsKey(eventName))
                {
                    return false;
                }

                ownerExtension.Events[eventName].Trigger();
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Events:deviceEvent", e);
            }
            return false;
        }

        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": HandleInitialization");
                // Starts the owner's polling; Dispose stops it again.
                ownerExtension.startPolling();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": HandleInitialization", e);
            }
        }

        /// <summary>
        /// Swaps the entire tile between the enabled and disabled layouts. Enabled shows an empty
        /// caption type and the toggle's feedback; disabled shows "Disabled" and "Device Disabled".
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": EnableDisableUI");
            string ui = state ? getUIEnabled() : getUIDisabled();
            var label = state ? string.Empty : "Disabled";
            var value = state ? extToggle.getFB() : "Device Disabled";

            // The batch makes the layout and its three captions change together instead of as four
            // separate updates.
            using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)ownerExtension.Properties["UIUserInterface"]).Value = ui;
                ((SOLNOTECProperty<string>)ownerExtension.Properties["CapType"]).Value = label;
                ((SOLNOTECProperty<string>)ownerExtension.Properties["CapDisplay"]).Value = value;
                ((SOLNOTECProperty<string>)ownerExtension.Properties["CapSplitDisplay"]).Value = value;
            }
            onConsole?.Invoke("CPLLCSDKDeviceRelay: - UI: " + ui + "<-");
        }

        /// <summary>
        /// Two layouts share the same header and PIN section. In click-eating mode the page shows
        /// status text lines; otherwise it shows a feedback group that holds the toggle. When
        /// extPin is null, C# concatenation treats the null as an empty string, so the PIN section
        /// is simply left out.
        /// </summary>
        private string getUIEnabled()
        {
            onConsole?.Invoke(string.Format("{0}{1}: Home {2}: Room {3}: hasClick {4}: isTileOnly {5}: hasPin {6}: {7}", "CPLLCSDKDeviceRelay: ", mDevice.Name, Settings.hasHome, Settings.hasRoom, Settings.hasClick, Settings.hasTileOnly, Settings.hasPin, extText != null));
            if (extText != null)
            {
                return CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, Settings.hasClick, Settings.hasTileOnly, Settings.hasPin)
                + CPLLCSDKUIX.uiPageBegin("DeviceError")
                + extPin?.createUI(15)
                + extText.createUI(12)
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter();
            }

            return CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, Settings.hasClick, Settings.hasTileOnly, Settings.hasPin)
                + CPLLCSDKUIX.uiPageBegin("DeviceError")
                + extPin?.createUI(15)
                + CPLLCSDKUIX.uiControlGroupBegin("DeviceFeedback", 12)
                + extToggle?.createUI(15)
                + CPLLCSDKUIX.uiControlGroupEnd(12)
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter();
        }

        /// <summary>
        /// Disabled:: Will show when the device is errored or unavailable
        /// </summary>
        /// <returns></returns>
        private string getUIDisabled()
        {
            onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": GetUI");
            // The header passes only the home and room flags and leaves the page empty, so no
            // controls are offered while the device is disabled.
            return CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom)
                + CPLLCSDKUIX.uiPageBegin("DeviceError")
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter();
        }


        /**
            * When online, update the feedback or state.
            */
        public void update()
        {
            // Refreshes EntityIsLicensed first so availability changes are published even when
            // updateUI returns early.
            updateLicense(ownerExtension.isLicensed);
            try
            {
                onConsole?.Invoke(string.Format("{0}{1}: ceDevice.isOn {2}", "CPLLCSDKDeviceRelay: ", mDevice.Name, mDevice.isOn));
                extToggle?.setValue(mDevice.isOn);
                updateUI();
                // The battery state is active only while the entity is active.
                battery?.SyncBatteryState(isActive());
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Error", e);
            }
        }

        /// <summary>
        /// Sets CoverType and each extension's initial UI in one batch, then fills the text lines.
        /// It then sets isInitialized, so updateUI does not repeat this work.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceRelay: {0}: uiClose: {1} Icon: {2}", mDevice.Name, Settings.iconClose, Settings.uiClose));
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceRelay: {0}: uiClose: {1} Icon: {2}", mDevice.Name, Settings.iconOpen, Settings.uiOpen));
            using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)ownerExtension.Properties["CoverType"]).Value = Settings.coverType;
                extEnableDisable?.initializeUI();
                extPin?.initializeUI();
                extToggle?.initializeUI();
                extText?.initializeUI();
            }
            extText_updateUIInitialize();
            ownerExtension.isInitialized = true;
        }

        private void extText_updateUIInitialize()
        {
            onConsole?.Invoke(string.Format("{0}{1}: hasClick {2}: SOLNOTECDevice.isAvailable {3}", "CPLLCSDKDeviceRelay: ", mDevice.Name, extText != null, mDevice.isAvailable));
            // Only click-eating mode has text lines to fill.
            if (extText == null) { return; }
            string sCurrentState = CPLLCSDKUIX.cleanIt(extToggle?.getFB() ?? string.Empty).Trim();
            List<string> lines = new List<string>();
            // An available device gets a line with the friendly state, built from the cover type
            // and the cleaned toggle feedback, plus a battery line when the binder has one. An
            // unavailable device gets the single line "Entity: Unavailable".
            if (mDevice.isAvailable)
            {
                lines.Add(CPLLCSDKExtensionUIBase.friendlyName(Settings.coverType, sCurrentState));
                var line2 = battery?.DescribeBattery();
                if (line2 != null)
                {
                    lines.Add(line2);
                }
            }
            else
            {
                lines.Add("Entity: Unavailable");
            }

            extText.setLines(lines);
        }

        public void updateUI()
        {
            updateLicense(ownerExtension.isLicensed);
            try
            {
                onConsole?.Invoke(string.Format("{0}{1}: HasError {2}: IsInitializing {3}: IsLicensed {4}: isEnabled {5}: SOLNOTECDevice.isOn {6}", "CPLLCSDKDeviceRelay: ", mDevice.Name, ownerExtension.Base._hasError, ownerExtension.initializing, ownerExtension.isLicensed, ownerExtension.isEnabled, mDevice.isOn));
                // No UI changes while the owner reports an error, is still initializing, or is
                // unlicensed.
                if (ownerExtension.Base._hasError || ownerExtension.initializing || !ownerExtension.isLicensed) { return; }
                if (!ownerExtension.isInitialized) { updateUIInitialize(); }

                onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ":UpdateUI: uiCloseFeedback: " + Settings.uiCloseFeedback + ": uiOpenFeedback: " + Settings.uiOpenFeedback);
                using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    extPin?.updateUI();
                    extToggle?.updateUI();
                }
                // The text lines are rebuilt after the batched updates so they read the toggle's
                // latest feedback.
                extText_updateUIInitialize();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": Error", e);
            }
        }

        /// <summary>
        /// Rebuilds the full layout whenever the switch is flipped.
        /// </summary>
        private void extEnableDisable_enableDisableChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0}{1}: State: {2}", "CPLLCSDKDeviceRelay: ", mDevice.Name, state));
            enableDisableUI(state);
        }

        /// <summary>
        /// After locking, hasPin is refreshed from the PIN extension. When neither a close nor an
        /// open button is configured, the toggle value is set to true; the toggle UI is then reset.
        /// </summary>
        private void extPin_pinLocked()
        {
            onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": pinLocked");
            Settings.hasPin = extPin.hasPinCode;
            if (!Settings.hasClose && !Settings.hasOpen)
            {
                extToggle.Value = true;
            }
            extToggle?.resetUi();
        }

        private void extPin_pinUnLocked()
        {
            onConsole?.Invoke("CPLLCSDKDeviceRelay: " + mDevice.Name + ": pinUnLocked");
            ((SOLNOTECProperty<string>)ownerExtension.Properties["CapSplitDisplay"]).Value = extToggle.getLabel();
            Settings.hasPin = extPin.hasPinCode;
            // Mirror of pinLocked: when there are no separate close or open buttons, the toggle
            // value becomes false.
            if (!Settings.hasClose && !Settings.hasOpen)
            {
                extToggle.Value = false;
            }
            extToggle.resetUi();
        }

        /// <summary>
        /// Each toggle press extends the PIN timer, so the lock does not take effect while the user
        /// is interacting.
        /// </summary>
        private void extToggle_buttonPressed()
        {
            extPin?.timerExtend();
        }

        /// <summary>
        /// Copies the toggle's display and feedback into UIDisplay and both caption properties in
        /// one batch.
        /// </summary>
        private void extToggle_stateChanged(string uiDisplay, string feedback)
        {
            onConsole?.Invoke(string.Format("{0}{1}: hasDevice {2}", "CPLLCSDKDeviceRelay: ", mDevice.Name, Settings.isDevice));
            using (ownerExtension.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)ownerExtension.Properties["UIDisplay"]).Value = uiDisplay;
                ((SOLNOTECProperty<string>)ownerExtension.Properties["CapDisplay"]).Value = feedback;
                ((SOLNOTECProperty<string>)ownerExtension.Properties["CapSplitDisplay"]).Value = feedback;
            }
        }

        /// <summary>
        /// True when the device is available, the owner licensed and enabled, and the switch not
        /// off; a missing switch counts as on.
        /// </summary>
        private bool isActive()
        {
            return mDevice.isAvailable && ownerExtension.isLicensed && ownerExtension.isEnabled && (extEnableDisable?.State ?? true);
        }

        /// <summary>
        /// Drives the relay only when Settings.isDevice is true and the entity is active. A toggle
        /// value of true sends setClose and false sends setOpen, so "on" means closed.
        /// </summary>
        private void extToggle_valueChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0}{1}: State: {2}: hasDevice {3}", "CPLLCSDKDeviceRelay: ", mDevice.Name, state, Settings.isDevice));
            if (!Settings.isDevice || !isActive()) { return; }
            if (state)
            {
                mDevice.setClose();
            }
            else
            {
                mDevice.setOpen();
            }
        }
    }
}
