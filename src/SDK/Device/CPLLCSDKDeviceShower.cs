/*
 * Presents a shower as a page: its mode, whether it runs, the water and target temperatures in the
 * scale the settings name (else the shower's own), the active preset and, with a timer, the time
 * left; starting (with a preset), stopping and the target temperature as actions, held while a PIN
 * lock is in force. Started and stopped events are told when the settings ask for events. Nothing
 * changes while unlicensed.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceShower : CPLLCSDKDeviceBackend, ICPLLCDevicePage
    {
        public const string pMode = "ShowerMode";
        public const string pRunning = "ShowerRunning";
        public const string pTemperature = "ShowerTemperature";
        public const string pTarget = "ShowerTargetTemperature";
        public const string pPreset = "ShowerPreset";
        public const string pTimeRemaining = "ShowerTimeRemaining";
        public const string aOn = "shower.on";
        public const string aOff = "shower.off";
        public const string aTarget = "shower.temperature";
        public const string parPreset = "preset";
        public const string parTemperature = "temperature";
        public const string ceStarted = "ceShowerStarted";
        public const string ceStopped = "ceShowerStopped";

        private readonly SOLNOTECShowerDevice shower;
        private readonly CPLLCSDKExtensionUIPinCode extPin;
        /// <summary>
        /// Stays null until establishEvents runs with events enabled, so update tells no started or
        /// stopped event before then.
        /// </summary>
        private SOLNOTECChangeEvent runEvent;

        public CPLLCSDKDeviceShower(ICPLLCOwner owner, SOLNOTECShowerDevice device) : base(owner, device)
        {
            shower = device;
            extPin = new CPLLCSDKExtensionUIPinCode(owner, device, owner.Settings, 20);
        }

        /// <summary>A command runs only while no PIN lock is in force; using the shower holds the lock open.</summary>
        private bool unlocked()
        {
            if (extPin.hasPinCode) return false;
            // The lock timer is extended only when the command is let through; a refused command
            // leaves it as it was.
            extPin.timerExtend();
            return true;
        }

        /// <summary>
        /// Settings.isCelsius is given the shower's own scale as its default, so the shown scale
        /// follows the shower unless the settings choose one.
        /// </summary>
        private bool celsius { get { return Settings.isCelsius(!shower.useFahrenheit); } }

        /// <summary>A temperature of the shower in the shown scale, to one decimal.</summary>
        private double shown(double temperature)
        {
            if (celsius == !shower.useFahrenheit) return Math.Round(temperature, 1);
            // When the scales differ the value is converted before rounding. For example, 104 °F
            // on a Fahrenheit shower shown in Celsius gives (104 - 32) * 5 / 9 = 40.0.
            return Math.Round(celsius ? (temperature - 32) * 5 / 9 : temperature * 9 / 5 + 32, 1);
        }

        /// <summary>A temperature in the shown scale, in the shower's own.</summary>
        private double own(double temperature)
        {
            if (celsius == !shower.useFahrenheit) return temperature;
            // This is the inverse of shown, without rounding. A shown 40 °C gives 40 * 9 / 5 + 32
            // = 104 °F for a Fahrenheit shower.
            return celsius ? temperature * 9 / 5 + 32 : (temperature - 32) * 5 / 9;
        }

        public void RetrieveAttributes()
        {
            log("RetrieveAttributes");
            extPin.retrieveAttributes();
            // The page header reads Settings.hasPin when the page is built, so it is refreshed
            // from the PIN state right after the attributes are read.
            Settings.hasPin = extPin.hasPinCode;
        }

        protected override void addItems()
        {
            // This runs between the owner's beginExtension and endExtension in
            // establishAttributes, so the PIN items join the same configuration.
            extPin.establishAttributes();
        }

        public override void establishProperties()
        {
            owner.Base.establishPropertiesUI();
            owner.Base.establishPropertiesMain();
            extPin.establishProperties();
            base.establishProperties();
        }

        public override void Link()
        {
            // The onConsole getter yields null unless the owner is testing. The extension gets
            // whatever it yields now, once, before its own Link.
            extPin.onConsole = onConsole;
            extPin.onException = onException;
            // Locking and unlocking both copy the current PIN state into the settings.
            extPin.onPinLocked = () => Settings.hasPin = extPin.hasPinCode;
            extPin.onPinUnLocked = () => Settings.hasPin = extPin.hasPinCode;
            extPin.Link(Settings.isTesting);
            base.Link();
        }

        public override void Dispose()
        {
            extPin.Dispose();
            base.Dispose();
        }

        public override void establishActions()
        {
            log("Actions");
            // The PIN actions are always made; the shower's own actions only when the settings ask
            // for actions.
            extPin.establishActions();
            if (!Settings.hasActions) { return; }
            // This action does not go through perform, so it checks availability itself.
            SOLNOTECAction.WithParameter(owner, aOn, parPreset).onExecuted = (args, data) =>
            {
                // The default preset is the active one, or 0 when that is negative (-1 gives 0). A
                // preset parameter replaces it, cast from long to int.
                int preset = shower.activePreset < 0 ? 0 : shower.activePreset;
                if (data != null && data.TryGetValue(parPreset, out var value) && value.TryGetValue(out long chosen)) preset = (int)chosen;
                // Availability is tested first, so an unavailable shower does not extend the lock
                // timer.
                if (shower.isAvailable && unlocked()) shower.setOn(preset);
            };
            command(aOff, () => { if (unlocked()) shower.setOff(); });
            command(aTarget, parTemperature, (double t) =>
            {
                if (!unlocked()) return;
                double wanted = own(t);
                // The wanted temperature is clamped in the shower's own scale. For example, 50 °C
                // on a Fahrenheit shower is 122 °F, and with a range of 60 to 110 it becomes 110.
                shower.setTargetTemp(Math.Max(shower.targetTemp.min, Math.Min(shower.targetTemp.max, wanted)));
            });
        }

        public void establishEvents()
        {
            log("Events");
            extPin.establishEvents();
            // The event is made only once; later calls keep the existing one.
            if (Settings.hasEvents && runEvent == null)
            {
                runEvent = new SOLNOTECChangeEvent(owner, ceStarted, "Started", ceStopped, "Stopped");
                runEvent.onConsole = onConsole;
                runEvent.onException = onException;
            }
        }

        protected override void showState()
        {
            set(pMode, shower.mode.ToString());
            set(pRunning, shower.isRunning);
            set(pTemperature, shown(shower.currentTemp));
            set(pTarget, shown(shower.targetTemp.value));
            set(pPreset, shower.activeName ?? string.Empty);
            // The time left is shown only for a shower with a timer. The cast drops any fraction.
            if (shower.hasTimer)
            {
                set(pTimeRemaining, (long)shower.timeRemaining);
            }
        }

        public void update()
        {
            Update();
            // Events are told only while licensed, enabled and available, so changes seen in any
            // other state raise none.
            if (owner.isLicensed && owner.isEnabled && shower.isAvailable)
            {
                runEvent?.Update(shower.isRunning);
            }
            updateUI();
        }

        public void updateUIInitialize()
        {
            log("UpdateUIInitialize");
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                set("CoverType", Settings.coverType);
                set(CPLLCSDKDeviceCore.stUIBody, CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, Settings.hasClick, Settings.hasTileOnly, Settings.hasPin)
                    + CPLLCSDKUIX.uiPageBegin("DeviceError") + extPin.createUI(15) + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter());
                // The PIN page parts are set up inside the same batch as the body that holds them.
                extPin.initializeUI();
            }
            // After this flag is set, updateUI no longer rebuilds the page on each refresh.
            owner.isInitialized = true;
        }

        public void updateUI()
        {
            // No page work is done on error, during initialization or while unlicensed.
            if (owner.Base._hasError || owner.initializing || !owner.isLicensed) { return; }
            if (!owner.isInitialized) { updateUIInitialize(); }
            // The text is On or Off by the running state, or Unavailable, and goes through
            // friendlyName with the cover type.
            string text = CPLLCSDKExtensionUIBase.friendlyName(Settings.coverType, shower.isAvailable ? (shower.isRunning ? "On" : "Off") : "Unavailable");
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                set("UIDisplay", text);
                set("CapDisplay", text);
                set("CapSplitDisplay", text);
            }
        }
    }
}
