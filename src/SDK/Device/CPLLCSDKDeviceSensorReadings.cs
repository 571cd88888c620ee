/*
 * Presents a sensor device's readings (temperature, humidity, light, pressure, air quality, power
 * and water) as driver properties, a settings page, status text and threshold change events. The
 * constructor builds the UI components. Link wires their callbacks and shows the first UI.
 * establishProperties, establishAttributes, establishActions and establishEvents register with the
 * owner driver, and RetrieveAttributes reads the configured values back. Each update() then pushes
 * readings into properties, the text list, the status and the events. A lazily built list of
 * ReadingDescriptor entries is shared by attribute creation, threshold parsing, event creation and
 * event evaluation, so its thresholds and events stay with those same instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Decorator that handles universally all sensor device readings (sensor / light / power meter / water meter).
    /// </summary>
    public partial class CPLLCSDKDeviceSensorReadings : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// The st keys name the threshold string attributes. The io and ce names serve as
        /// change-event names and labels in the descriptor table, each rule with names of its own,
        /// and ceStateOn and ceStateOff name the on/off state event in establishEvents.
        /// </summary>
        public const string stTemperature = "stSensorTemperature";                   // string  -  instance.d
        public const string stHumidity = "stSensorHumidity";                         // string  -  instance.d
        public const string stState = "stSensorState";                               // string  -  instance.d
        public const string ceStateOn = "ceSensorStateOn";                           // changeevent
        public const string ceStateOff = "ceSensorStateOff";                         // changeevent
        public const string ioTemperatureHigh = "temperatureHigh";                   // bool  -  input.d
        public const string ioTemperatureLow = "temperatureLow";                     // bool  -  input.d
        public const string ceTemperatureAbove = "ceSensorTemperatureAbove";         // changeevent
        public const string ceTemperatureBelow = "ceSensorTemperatureBelow";         // changeevent
        public const string ioHumidityHigh = "humidityHigh";                         // bool  -  input.d
        public const string ioHumidityLow = "humidityLow";                           // bool  -  input.d
        public const string ceHumidityAbove = "ceSensorHumidityAbove";               // changeevent
        public const string ceHumidityBelow = "ceSensorHumidityBelow";               // changeevent
        public const string ioPowerRunning = "powerRunning";                         // bool  -  input.d
        public const string cePowerAbove = "ceSensorPowerAboveRunning";              // changeevent
        public const string cePowerBelow = "ceSensorPowerBelowRunning";              // changeevent
        public const string ioCo2High = "co2High";                                   // bool  -  input.d
        public const string ceCo2Above = "ceSensorCo2AboveHigh";                     // changeevent
        public const string ceCo2Below = "ceSensorCo2BelowHigh";                     // changeevent
        public const string ioRadonHigh = "radonHigh";                               // bool  -  input.d
        public const string ceRadonAbove = "ceSensorRadonAboveHigh";                 // changeevent
        public const string ceRadonBelow = "ceSensorRadonBelowHigh";                 // changeevent
        public const string ioPm25High = "pm25High";                                 // bool  -  input.d
        public const string cePm25Above = "ceSensorPm25AboveHigh";                   // changeevent
        public const string cePm25Below = "ceSensorPm25BelowHigh";                   // changeevent
        public const string ioFlowRunning = "flowRunning";                           // bool  -  input.d
        public const string ceFlowAbove = "ceSensorFlowAboveRunning";                // changeevent
        public const string ceFlowBelow = "ceSensorFlowBelowRunning";                // changeevent
        public const string ioUsageHigh = "usageHigh";                               // bool  -  input.d
        public const string ceUsageAbove = "ceSensorUsageAboveHigh";                 // changeevent
        public const string ceUsageBelow = "ceSensorUsageBelowHigh";                 // changeevent
        public const string stFlowRate = "stSensorFlowRate";                         // string  -  instance.d
        public const string stUsageToday = "stSensorUsageToday";                     // string  -  instance.d

        /// <summary>
        /// Built once by GetReadings and then reused, because RetrieveAttributes stores each
        /// Threshold and establishEvents stores each ChangeEvent on these same entries.
        /// </summary>
        private List<ReadingDescriptor> readings;                                    // sensor reading definition list

        /// <summary>
        /// One threshold rule per entry: its HasValue, IsReported and ReadValue delegates are bound
        /// to this instance. IsReported and ReadValue may dereference sub-meters that can be null,
        /// so callers evaluate them only after HasValue() returns true.
        /// </summary>
        private sealed class ReadingDescriptor                                       // sensor reading definition
        {
            public string ValueKey;                                                  // threshold attribute key
            public string TitleKey;                                                  // threshold attribute title
            public string HintKey;                                                   // threshold attribute hint
            public bool Inverted;                                                    // true = reading must be BELOW the threshold for the event to be on
            public Func<bool> HasValue;                                              // has value predicate
            public Func<bool> IsReported;                                            // is reported predicate
            public Func<double> ReadValue;                                           // value accessor (already in display unit)
            public string OnEventName;                                               // on change event name
            public string OnEventLabel;                                              // on change event label
            public string OffEventName;                                              // off change event name
            public string OffEventLabel;                                             // off change event label
            /// <summary>
            /// Null when the reading is unsupported or the attribute is blank or not a number; a
            /// null threshold keeps the entry out of UpdateChangeEvents.
            /// </summary>
            public double? Threshold;                                                // threshold value
            /// <summary>
            /// Null until establishEvents creates it, and null again when events are turned off in
            /// settings.
            /// </summary>
            public SOLNOTECChangeEvent ChangeEvent;                                     // threshold change event
        }

        private Action<string> onConsoleBase;                                        // console logging callback

        public Action<string> onConsole                                              // console logging callback
        {
            // Hands out the logger only while the owner is in testing mode; with no owner yet it
            // also returns it. Internal wiring uses onConsoleBase directly, so components always
            // get the logger whatever this getter returns.
            get { return GetOwner()?.isTesting ?? true ? onConsoleBase : null; }
            set { onConsoleBase = value; }
        }

        public Action<string, Exception> onException;                                // exception logging callback

        public Action addAttributes;                                                 // add microservice attributes callback

        private SOLNOTECSensorKind kind;                                                // sensor kind
        public SOLNOTECSensorKind Kind                                                  // sensor kind
        {
            get { return kind; }
        }

        private void SetKind(SOLNOTECSensorKind value) => kind = value;                 // sensor kind

        /// <summary>
        /// Any kind other than none has an on/off state, which adds open/close controls, a state
        /// property, a state event and a state line in the status.
        /// </summary>
        private bool HasState() => Kind != SOLNOTECSensorKind.none;                     // sensor kind has on / off state

        private SOLNOTECSensorDevice sensor;                                            // instantiated device driver
        internal SOLNOTECSensorDevice GetSensor() => sensor;                            // instantiated device driver

        internal void SetSensor(SOLNOTECSensorDevice value) => sensor = value;          // instantiated device driver

        private ICPLLCOwner owner;                                                   // owner driver

        internal ICPLLCOwner GetOwner() => owner;

        internal void SetOwner(ICPLLCOwner value) => owner = value;

        private CPLLCSDKDeviceSettings settings;                                     // device settings

        internal CPLLCSDKDeviceSettings GetSettings() => settings;

        internal void SetSettings(CPLLCSDKDeviceSettings value) => settings = value;

        CPLLCSDKExtensionUIScreen screen;

        CPLLCSDKExtensionUIScreen GetScreen() => screen;

        void SetScreen(CPLLCSDKExtensionUIScreen value) => screen = value;

        CPLLCSDKExtensionUIEnableDisable enableDisable;

        CPLLCSDKExtensionUIEnableDisable GetEnableDisable() => enableDisable;

        void SetEnableDisable(CPLLCSDKExtensionUIEnableDisable value) => enableDisable = value;

        CPLLCSDKExtensionUIPinCode pinCode;

        CPLLCSDKExtensionUIPinCode GetPinCode() => pinCode;

        void SetPinCode(CPLLCSDKExtensionUIPinCode value) => pinCode = value;

        CPLLCSDKExtensionUITextList textList;

        CPLLCSDKExtensionUITextList GetTextList() => textList;

        void SetTextList(CPLLCSDKExtensionUITextList value) => textList = value;

        CPLLCSDKExtensionUIButton resetButton;

        CPLLCSDKExtensionUIButton GetResetButton() => resetButton;

        void SetResetButton(CPLLCSDKExtensionUIButton value) => resetButton = value;

        SOLNOTECChangeEvent stateEvent;

        SOLNOTECChangeEvent GetStateEvent() => stateEvent;

        void SetStateEvent(SOLNOTECChangeEvent value) => stateEvent = value;

        BatterySyncHandler battery;

        BatterySyncHandler GetBattery() => battery;

        void SetBattery(BatterySyncHandler value) => battery = value;

        /// <summary>
        /// Constructor to add the sensor / power meter readings.
        /// </summary>
        /// <param name="owner">instantiated owner driver</param>
        /// <param name="device">instantiated device driver</param>
        /// <param name="kind">sensor kind enumerated type</param>
        public CPLLCSDKDeviceSensorReadings(ICPLLCOwner owner, SOLNOTECSensorDevice device, SOLNOTECSensorKind kind = SOLNOTECSensorKind.none)
        {
            // A failure stops the remaining setup, so later components such as the screen or pin
            // code may stay null and the later calls that use them without a null check will
            // throw.
            try
            {
                SetSensor(device);
                SetOwner(owner);
                SetSettings(owner.Settings);
                SetKind(kind);

                // The enable/disable component exists only when settings ask for it; elsewhere
                // GetEnableDisable()?.State ?? true treats its absence as permanently enabled.
                if(GetSettings().hasEnableDisable)
                    SetEnableDisable(new CPLLCSDKExtensionUIEnableDisable(GetOwner(), "_Connected", 0));

                SetScreen(new CPLLCSDKExtensionUIScreen(GetOwner(), GetSensor(), GetSettings(), 10));
                SetPinCode(new CPLLCSDKExtensionUIPinCode(GetOwner(), GetSensor(), GetSettings(), 20));
                SetTextList(new CPLLCSDKExtensionUITextList(GetOwner(), "Readings", 100, 40, false, false));
                SetBattery(new BatterySyncHandler(GetOwner(), GetSensor()));

                // A Reset Energy button is created only for a power meter that reports it can
                // reset energy; HTMLpower and the establish methods all skip it when it is null.
                if(GetSensor().powerMeter != null && GetSensor().powerMeter.canResetEnergy)
                    SetResetButton(new CPLLCSDKExtensionUIButton(
                        GetOwner(), 
                        null, 
                        30, 
                        new CPLLCSDKUIXButton() 
                        { 
                            text = "Reset Energy",
                            uiText = "Reset Energy",
                            icon = "power",
                            active = true,
                            hasAction = true,
                            noAttributes = true
                        }));
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings() instance \"" + GetSensor()?.Name + "\" failure", e);
            }
        }
                                                                                     // release management resources

        public void Dispose()
        {
            // Releases only the UI components this class created; each is null-checked because the
            // constructor may have stopped partway.
            GetEnableDisable()?.Dispose();
            GetScreen()?.Dispose();
            GetPinCode()?.Dispose();
            GetTextList()?.Dispose();
            GetResetButton()?.Dispose();
        }

        // connections

        #region Link

        /// <summary>
        /// Add event handlers, etc.
        /// </summary>
        public void Link()
        {
            // Called once after construction and after the callbacks are assigned. Handlers are
            // attached before updateUIInitialize and updateUI so those first refreshes already log
            // and report through them.
            try
            {
                onConsole?.Invoke(string.Format(
                    "\t{0}@CPLLCSDKDeviceSensorReadings->Link() instance \"{1}\",\tisTesting = {2},\tKind = {3}", 
                    CPLLCSDKExtensionUISensorCore.coreMetaName,
                    GetSensor().Name,
                    GetSettings().isTesting,
                    Kind));

                // With an enable/disable control, the UI body is rebuilt whenever it changes state
                // (OnStateChanged). Without one, the enabled UI is built right away.
                if(GetEnableDisable() != null)
                {
                    GetEnableDisable().onConsole = onConsoleBase;
                    GetEnableDisable().onException += onException;
                    GetEnableDisable().onValueChanged += OnStateChanged;
                }
                else
                    enableDisableUI(true);

                GetScreen().onConsole = onConsoleBase;
                GetScreen().onException += onException;

                GetTextList().onConsole = onConsoleBase;
                GetTextList().onException = onException;
                // The text list and pin code are linked with the testing flag from settings, while
                // the onConsole getter uses the owner's flag.
                GetTextList().Link(GetSettings().isTesting);

                GetBattery().SetConsole(onConsoleBase);
                GetBattery().ExceptionSink = onException;

                if(GetResetButton() != null)
                {
                    GetResetButton().onConsole = onConsoleBase;
                    GetResetButton().onException += onException;
                    // Plain assignment rather than +=, so the reset button has exactly one press
                    // handler, which routes to ResetEnergy.
                    GetResetButton().onButtonPressed = OnButtonPressed;
                }

                GetPinCode().onConsole = onConsoleBase;
                GetPinCode().onException += onException;
                GetPinCode().Link(GetSettings().isTesting);
                GetPinCode().onPinLocked += OnPinLocked;
                GetPinCode().onPinUnLocked += OnPinUnlocked;

                // updateUIInitialize runs here on every Link, whereas updateUI runs it only when
                // the owner is not yet initialized.
                updateUIInitialize();
                updateUI();
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings->Link() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }
        #endregion Link

        #region licenseStateChanged

        /// <summary>
        /// Sets the SOLNOTEC SDK license state.
        /// </summary>
        /// <param name="state">license state</param>
        public void licenseStateChanged(bool state)
        {
            // The licensed property must already exist (made in establishProperties), or the
            // dictionary lookup throws. It is true only when the license is valid and the sensor
            // is available, e.g. state true with an unavailable sensor gives false.
            onConsole?.Invoke(string.Format(
                "\t{0}@CPLLCSDKDeviceSensorReadings->licenseStateChanged() instance \"{1}\",\tstate = {2}",
                 CPLLCSDKExtensionUISensorCore.coreMetaName,
                 GetSensor().Name,
                 state));

            ((SOLNOTECProperty<bool>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pLicensed]).Value = state && GetSensor().isAvailable;
        }
        #endregion licenseStateChanged

        // DataDrivenSDK

        #region establishAttributes

        /// <summary>
        /// Add device driver microservice (DataDrivenSDK) attributes.
        /// called during driver InitializeOnConfigChange()
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            // Attributes are added between beginExtension and endExtension, which receives the
            // SDK's apply function. Order matters: screen, pin code and enable/disable attributes
            // first, then the optional controls, the scale, the thresholds and finally any
            // caller-supplied attributes.
            try
            {
                onConsole?.Invoke(string.Format(
                    "\t{0}@CPLLCSDKDeviceSensorReadings->establishAttributes() instance \"{1}\",\tisTesting = {2}",
                     CPLLCSDKExtensionUISensorCore.coreMetaName,
                     GetSensor().Name,
                     GetOwner().isTesting));

                GetOwner().beginExtension(true, false);

                GetScreen().establishAttributes();
                GetPinCode().establishAttributes();
                GetEnableDisable()?.establishAttributes();

                // Title and icon/text controls are offered only when settings enable a UI and
                // prompt fields. A sensor with state gets both close and open sets, and one
                // without gets a single icon choice with empty text fields.
                if(GetSettings().hasUi && GetSettings().promptFields)
                {
                    GetOwner().io.addControlsTitle(GetSettings().uiTitle);

                    if(HasState())
                    {
                        GetOwner().io.addControlsClose(                              // close
                            GetSettings().iconClose,
                            GetSettings().textClose,
                            GetSettings().uiClose,
                            GetSettings().uiCloseFeedback);

                        GetOwner().io.addControlsOpen(                               // open
                            GetSettings().iconOpen,
                            GetSettings().textOpen,
                            GetSettings().uiOpen,
                            GetSettings().uiOpenFeedback);
                    }
                    else
                        GetOwner().io.addControlsOpen(                               // open only
                            GetSettings().iconOpen, 
                            "Sensor Icon",
                            string.Empty,
                            string.Empty);
                }

                // The scale attribute is offered when temperature, pressure or water readings
                // exist, because PressureText and the volume conversions also choose their units
                // from tempScale.
                if(GetSensor().hasTemperature || GetSensor().hasPressure || HasWaterMeter())
                    GetOwner().io.addTempScale(false);

                // One string attribute per descriptor key; above and below entries share the same
                // ValueKey, so both descriptors point at the same configured value.
                foreach(ReadingDescriptor sr in GetReadings().Where(e => e.ValueKey != null))
                    GetOwner().io.addString(
                        sr.ValueKey,
                        sr.TitleKey,
                        sr.HintKey,
                        string.Empty,
                        false,
                        false);

                addAttributes?.Invoke();

                GetOwner().endExtension(func);
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings->establishAttributes() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }
        #endregion establishAttributes

        #region RetrieveAttributes

        /// <summary>
        /// Retrieves device driver microservice (DataDrivenSDK) attributes.
        /// called during driver InitializeOnConfigChange()
        /// </summary>
        public void RetrieveAttributes()
        {
            // Re-reads the configured values after a configuration change. The pin code is read
            // before hasPin is copied from it. Enable/disable is read before the UI is rebuilt for
            // its state. tempScale is set before the threshold loop's log line and the final
            // update(), since flow and usage readings are converted with it.
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->RetrieveAttributes() instance \"" + GetSensor().Name + "\"");

            GetPinCode()?.retrieveAttributes();
            GetSettings().hasPin = GetPinCode()?.hasPinCode ?? false;

            GetScreen()?.retrieveAttributes();

            GetEnableDisable()?.retrieveAttributes();
            enableDisableUI(GetEnableDisable()?.State ?? true);

            if(GetSettings().hasUi && GetSettings().promptFields)
                RetrieveControls();

            // Reads the scale chosen in the attributes; Celsius here also makes IsMetric true, so
            // volumes switch to litres.
            GetSettings().tempScale = GetOwner().io.getString(CPLLCSDKDeviceCore.stUnitsTemperature);

            foreach(ReadingDescriptor r in GetReadings())
            {
                // A threshold is kept only for readings the sensor supports; e.g. "  21.5 " gives
                // 21.5, while a blank or "abc" gives null and disables that rule.
                r.Threshold = r.HasValue()
                    ? ParseThreshold(GetOwner().io.getString(r.ValueKey))
                    : null;

                // Events are reset along with their thresholds so that state from the previous
                // configuration is not carried into the next comparison.
                r.ChangeEvent?.Reset();
            }

            GetStateEvent()?.Reset();

            // Log line listing each descriptor with its current value formatted to two decimals,
            // or "n/r" when unsupported or unreported; the && short-circuit keeps IsReported from
            // running on a missing meter.
            onConsole?.Invoke(
                "\tCPLLCSDKDeviceSensorReadings->RetrieveAttributes() instance \"" + GetSensor().Name + "\"," +
                GetSettings().tempScale +
                "\r\n" +
                string.Join("\r\n", GetReadings().Select(e => 
                    string.Format("\t{0}:\r\n\t\t{1} - {2} = {3}", e.ValueKey, e.OnEventName, e.OffEventLabel, (e.HasValue() && e.IsReported()) ? e.ReadValue().ToString("f2") : "n/r"))));
            // Ends with a full refresh so the new thresholds, scale and labels take effect at
            // once.
            update();
        }

        private void RetrieveControls()
        {
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->RetrieveControls() instance \"" + GetSensor().Name + "\"");

            // The "cover" attribute, when non-blank, replaces both the UI title and coverType, the
            // prefix used in the state event labels and the state property name.
            var title = GetOwner().io.getString("cover");
            if(!string.IsNullOrWhiteSpace(title))
            {
                GetSettings().uiTitle = title;
                GetSettings().coverType = title;
            }

            GetSettings().iconOpen = GetAttribute("openIcon", GetSettings().iconOpen);

            // Open/close text and feedback attributes are read only for sensors with state,
            // matching establishAttributes, which offers them only then.
            if(HasState())
            {
                GetSettings().uiOpen = GetAttribute("openText", GetSettings().uiOpen);
                GetSettings().uiOpenFeedback = GetAttribute("stateFeedbackOpen", GetSettings().uiOpenFeedback);

                GetSettings().iconClose = GetAttribute("closeIcon", GetSettings().iconClose);
                GetSettings().uiClose = GetAttribute("closeText", GetSettings().uiClose);
                GetSettings().uiCloseFeedback = GetAttribute("stateFeedbackClose", GetSettings().uiCloseFeedback);
            }
        }

        private string GetAttribute(string key, string current)
        {
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->GetAttribute() instance \"" + GetSensor().Name + "\",\tattribute = \"" + key);

            var value = GetOwner().io.getString(key);

            // Blank or whitespace keeps the current value; otherwise the trimmed attribute
            // wins, e.g. "  Lamp " becomes "Lamp".
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : current;
        }

        /// <summary>
        /// Builds the descriptor table on first call. Each entry names its threshold attribute and
        /// title/hint keys, binds the has/reported/read delegates and names the on/off events.
        /// Below entries set Inverted so the event turns on under the threshold.
        /// </summary>
        List<ReadingDescriptor> GetReadings() => readings ?? (readings = new List<ReadingDescriptor>()
        {
            new ReadingDescriptor()
            {
                ValueKey = stTemperature,
                TitleKey = CPLLCSDKDeviceSensorCore.rsTemperatureAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsTemperatureAbove,
                HasValue = HasTemperature,
                IsReported = TemperatureReported,
                ReadValue = TemperatureReading,
                OnEventName = ioTemperatureHigh,
                OnEventLabel = ceTemperatureAbove,
                OffEventName = ceTemperatureAbove,
                OffEventLabel = ceTemperatureBelow
            },
            new ReadingDescriptor()
            {
                ValueKey = stTemperature,
                TitleKey = CPLLCSDKDeviceSensorCore.rsTemperatureBelow,
                HintKey = CPLLCSDKDeviceSensorCore.nsTemperatureBelow,
                HasValue = HasTemperatureBelow,
                IsReported = TemperatureBelowReported,
                ReadValue = TemperatureBelowReading,
                Inverted = true,
                OffEventLabel = ceTemperatureAbove,
                OnEventLabel = ceTemperatureBelow,
                OffEventName = ceTemperatureBelow,
                OnEventName = ioTemperatureLow
            },
            new ReadingDescriptor()
            {
                ValueKey = stHumidity,
                TitleKey = CPLLCSDKDeviceSensorCore.rsHumidityAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsHumidityAbove,
                HasValue = HasHumidity,
                IsReported = HumidityReported,
                ReadValue = HumidityReading,
                OnEventName = ioHumidityHigh,
                OnEventLabel = ceHumidityAbove,
                OffEventName = ceHumidityAbove,
                OffEventLabel = ceHumidityBelow
            },
            new ReadingDescriptor()
            {
                ValueKey = stHumidity,
                TitleKey = CPLLCSDKDeviceSensorCore.rsHumidityBelow,
                HintKey = CPLLCSDKDeviceSensorCore.nsHumidityBelow,
                HasValue = HasHumidityBelow,
                IsReported = HumidityBelowReported,
                ReadValue = HumidityBelowReading,
                Inverted = true,
                OffEventLabel = ceHumidityAbove,
                OnEventLabel = ceHumidityBelow,
                OffEventName = ceHumidityBelow,
                OnEventName = ioHumidityLow
            },
            new ReadingDescriptor()
            {
                ValueKey = "stSensorPower",
                TitleKey = "rsSensorPowerAbove",
                HintKey = "Power Above",
                OnEventName = ioPowerRunning,
                OnEventLabel = cePowerAbove,
                OffEventName = cePowerAbove,
                OffEventLabel = cePowerBelow,
                HasValue = HasPower,
                IsReported = PowerReported,
                ReadValue = PowerReading
            },
            new ReadingDescriptor()
            {
                ValueKey = CPLLCSDKDeviceSensorCore.stCo2Index,
                TitleKey = CPLLCSDKDeviceSensorCore.rsCo2IndexAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsCo2IndexAbove,
                HasValue = HasCo2,
                IsReported = Co2Reported,
                ReadValue = Co2Reading,
                OnEventName = ioCo2High,
                OnEventLabel = ceCo2Above,
                OffEventName = ceCo2Above,
                OffEventLabel = ceCo2Below
            },
            new ReadingDescriptor()
            {
                ValueKey = CPLLCSDKDeviceSensorCore.stRadonIndex,
                TitleKey = CPLLCSDKDeviceSensorCore.rsRadonIndexAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsRadonIndexAbove,
                HasValue = HasRadon,
                IsReported = RadonReported,
                ReadValue = RadonReading,
                OnEventName = ioRadonHigh,
                OnEventLabel = ceRadonAbove,
                OffEventName = ceRadonAbove,
                OffEventLabel = ceRadonBelow
            },
            new ReadingDescriptor()
            {
                ValueKey = CPLLCSDKDeviceSensorCore.stPm2p5Index,
                TitleKey = CPLLCSDKDeviceSensorCore.rsPm2p5IndexAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsPm2p5IndexAbove,
                HasValue = HasPm25,
                IsReported = Pm25Reported,
                ReadValue = Pm25Reading,
                OnEventName = ioPm25High,
                OnEventLabel = cePm25Above,
                OffEventName = cePm25Above,
                OffEventLabel = cePm25Below
            },
            new ReadingDescriptor()
            {
                ValueKey = stFlowRate,
                TitleKey = CPLLCSDKDeviceSensorCore.rsFlowRateAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsFlowRateAbove,
                HasValue = HasFlowRateValue,
                IsReported = FlowRateReported,
                ReadValue = FlowRateReading,
                OnEventName = ioFlowRunning,
                OnEventLabel = ceFlowAbove,
                OffEventName = ceFlowAbove,
                OffEventLabel = ceFlowBelow
            },
            new ReadingDescriptor()
            {
                ValueKey = stUsageToday,
                TitleKey = CPLLCSDKDeviceSensorCore.rsUsageTodayAbove,
                HintKey = CPLLCSDKDeviceSensorCore.nsUsageTodayAbove,
                HasValue = HasUsageTodayValue,
                IsReported = UsageTodayReported,
                ReadValue = UsageTodayReading,
                OnEventName = ioUsageHigh,
                OnEventLabel = ceUsageAbove,
                OffEventName = ceUsageAbove,
                OffEventLabel = ceUsageBelow
            }
        });
        #endregion RetrieveAttributes

        /// <summary>
        /// Parses with invariant culture and NumberStyles.Float, so "1e2" gives 100 and "-3.5"
        /// gives -3.5. A comma such as "21,5" is not accepted and gives null, as does blank input.
        /// </summary>
        private static double? ParseThreshold(string s)
        {
            if(string.IsNullOrWhiteSpace(s)) return null;

            double v;

            return double.TryParse(
                s.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out v) 
                    ? v 
                    : (double?)null;
        }

        // SOLNOTEC SDK properties

        #region establishProperties

        /// <summary>
        /// Initialize SOLNOTEC SDK properties not defined in the Entity Model.
        /// </summary>
        public void establishProperties()
        {
            // Base UI and main properties come first. The licensed flag starts true. The
            // components add their own properties, then one property is added per supported
            // reading. Readings are converted to display units at creation, using the same
            // rounding as update().
            try
            {
                onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->establishProperties() instance \"" + GetSensor().Name + "\"");

                GetOwner().Base.establishPropertiesUI();
                GetOwner().Base.establishPropertiesMain();

                // Replaces any existing licensed property, unlike EstablishProperty, which keeps
                // the first one registered.
                GetOwner().Properties[CPLLCSDKDeviceSensorCore.pLicensed] = new SOLNOTECProperty<bool>(
                    GetOwner(), CPLLCSDKDeviceSensorCore.pLicensed, null, null, null, null, false, true, false, null, null, null, null, null)
                {
                    Value = true
                };

                GetEnableDisable()?.establishProperties();
                GetPinCode()?.establishProperties();
                GetTextList().establishProperties();
                GetResetButton()?.establishProperties();

                if(GetSensor().hasTemperature)
                    EstablishProperty(CPLLCSDKDeviceSensorCore.pTemperature, CPLLCSDKDeviceSensorCore.nTemperature, TemperatureValue());

                if(GetSensor().hasHumidity)
                    EstablishProperty(CPLLCSDKDeviceSensorCore.pHumidity, CPLLCSDKDeviceSensorCore.nHumidity, GetSensor().humidity);

                // Flow rate is stored in litres when the scale is Celsius, e.g. 2 gallons per
                // minute × 3.7854 → 7.57 after rounding to two decimals.
                if(HasFlowRate())
                    EstablishProperty(CPLLCSDKDeviceSensorCore.pFlowRate, CPLLCSDKDeviceSensorCore.nFlowRate, Math.Round(ConvertVolume(GetSensor().waterMeter.flowRate), 2));
                
                if(HasUsageToday())
                    EstablishProperty(CPLLCSDKDeviceSensorCore.pUsageToday, CPLLCSDKDeviceSensorCore.nUsageToday, Math.Round(ConvertVolume(GetSensor().waterMeter.usageToday), 1));

                // The state property takes its friendly name from coverType plus "State", and
                // holds the sensor's isOn flag.
                if(HasState())
                    EstablishProperty(CPLLCSDKDeviceSensorCore.pState, CPLLCSDKExtensionUIBase.friendlyName(
                        GetSettings().coverType,
                        "State"),
                        GetSensor().isOn);

                GetBattery().RegisterProperties();
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings->establishProperties() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }

        /// <summary>
        /// Does nothing when the key already exists, so the first registered value and type win.
        /// The type T fixed here must match every later UpdateProperty&lt;T&gt; call for the key,
        /// or the cast there throws.
        /// </summary>
        private void EstablishProperty<T>(string key, string friendlyName, T value)
        {
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->establishProperty() instance \"" + GetSensor().Name + "\",\tkey = \"" + key + "\",\tfriendly name = \"" + friendlyName);

            if(GetOwner().Properties.ContainsKey(key))
                return;

            GetOwner().Properties[key] = new SOLNOTECProperty<T>(GetOwner(), key, null, null, null, null, true, false, false, null, null, null, null, friendlyName)
            {
                Value = value
            };
        }
        #endregion establishProperties

        #region updateProperty

        /// <summary>
        /// Update SOLNOTEC SDK read only properties, defined in the Entity Model, only if they have changed.
        /// </summary>
        /// <typeparam name="T">customized template parameter - calling code handles type cast</typeparam>
        /// <param name="key">key for collection</param>
        /// <param name="value">new value for SOLNOTEC SDK property</param>
        void UpdateProperty<T>(string key, T value)
        {
            onConsole?.Invoke(string.Format(
                "\t{0}@CPLLCSDKDeviceSensorReadings->updateProperty() instance \"{1}\",\tkey = \"{2}\",\tnew value = \"{3}\"", 
                 CPLLCSDKExtensionUISensorCore.coreMetaName,
                 GetSensor().Name,
                 key,
                 value));

            // Unknown keys are ignored, so readings without a registered property are silently
            // skipped.
            if(!GetOwner().Properties.ContainsKey(key))
                return;

            var prop = (SOLNOTECProperty<T>)GetOwner().Properties[key];
            // Assigns only on change, so unchanged readings do not raise property change
            // notifications.
            if(!EqualityComparer<T>.Default.Equals(prop.Value, value))
                prop.Value = value;
        }
        #endregion updateProperty

        // actions

        #region establishActions

        /// <summary>
        /// Add actions.
        /// </summary>
        public void establishActions()
        {
            // Only the sub-components register actions; the reset action is reached through the
            // reset button's press handler.
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->establishActions() instance \"" + GetSensor().Name + "\"");

            GetEnableDisable()?.establishActions();                                  // state

            GetPinCode()?.establishActions();

            GetResetButton()?.establishActions();                                    // power reset energy
        }

        void ResetEnergy()
        {
            onConsole?.Invoke(string.Format(
                "\t{0}@CPLLCSDKDeviceSensorReadings->actionResetEnergy() instance \"{1}\",\tstate = {2},\tavailable = {3}", 
                CPLLCSDKExtensionUISensorCore.coreMetaName,
                GetSensor().Name,
                GetEnableDisable()?.State ?? true,
                GetSensor().isAvailable));

            // Ignored when the sensor is disabled or unavailable. A meter-supplied onResetEnergy
            // delegate takes precedence over the sensor's own setResetEnergy.
            if(!(GetEnableDisable()?.State ?? true) || !GetSensor().isAvailable) return;

            try
            {
                var meter = GetSensor().powerMeter;
                if(meter != null && meter.onResetEnergy != null)
                    meter.onResetEnergy.Invoke();
                else
                    GetSensor().setResetEnergy();
            }
            catch(Exception e)
            {
                onException?.Invoke("\tCPLLCSDKDeviceSensorReadings->actionResetEnergy() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }
        #endregion establishActions

        // change events

        #region establishEvents

        /// <summary>
        /// Add change events.
        /// </summary>
        public void establishEvents()
        {
            // Every state and reading event is removed before any is created, so calling this
            // again, or turning events off, leaves no stale events. Battery events follow the same
            // setting.
            try
            {
                onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->establishEvents() instance \"" + GetSensor().Name + "\"");

                GetEnableDisable()?.establishEvents();                               // state on/off

                GetPinCode()?.establishEvents();

                GetResetButton()?.establishEvents();                                 // power reset

                SOLNOTECEvent.Remove(GetOwner(), ceStateOn);
                SOLNOTECEvent.Remove(GetOwner(), ceStateOff);

                SetStateEvent(null);

                foreach(ReadingDescriptor sr in GetReadings())                       // universal
                {
                    SOLNOTECEvent.Remove(GetOwner(), sr.OnEventName);
                    SOLNOTECEvent.Remove(GetOwner(), sr.OffEventName);

                    sr.ChangeEvent = null;
                }

                GetBattery().ToggleBatteryEvent(GetSettings().hasEvents);

                if(!GetSettings().hasEvents) return;

                // The state event's labels are coverType followed by the close or open text, e.g.
                // "Door Closed" and "Door Open" when coverType is "Door".
                if(HasState())                                                       // close open state events
                    SetStateEvent(CreateChangeEvent(
                        ceStateOn,
                        GetSettings().coverType + " " + CloseText(),
                        ceStateOff,
                        GetSettings().coverType + " " + OpenText()));

                // Descriptors missing a reader, title, on name or off label get no event, and
                // UpdateChangeEvents skips entries whose ChangeEvent is null.
                foreach(ReadingDescriptor r in GetReadings().Where(e => e.ReadValue != null && e.TitleKey != null && e.OnEventName != null && e.OffEventLabel != null))
                    r.ChangeEvent = CreateChangeEvent(r.OnEventName, r.OnEventLabel, r.OffEventName, r.OffEventLabel);
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings->establishEvents() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }

        /// <summary>
        /// New events share this instance's logging and exception callbacks.
        /// </summary>
        SOLNOTECChangeEvent CreateChangeEvent(string onName, string onLabel, string offName, string offLabel) => 
            new SOLNOTECChangeEvent(GetOwner(), onName, onLabel, offName, offLabel)
            {
                onConsole = onConsoleBase,
                onException = onException
            };

        string CloseText() => FirstNonEmpty(GetSettings().uiCloseFeedback, GetSettings().textClose);

        string OpenText() => FirstNonEmpty(GetSettings().uiOpenFeedback, GetSettings().textOpen);

        /// <summary>
        /// Uses a after cleaning and trimming when it has text; otherwise returns the cleaned,
        /// trimmed b, which may itself be empty. Null inputs are treated as empty strings.
        /// </summary>
        static string FirstNonEmpty(string a, string b) => 
            !string.IsNullOrWhiteSpace(CPLLCSDKUIX.cleanIt(a ?? string.Empty).Trim())
                ? CPLLCSDKUIX.cleanIt(a ?? string.Empty).Trim()
                : CPLLCSDKUIX.cleanIt(b ?? string.Empty).Trim();
        #endregion establishEvents

        // posts

        #region handleInitialization

        /// <summary>
        /// Handle initialization.  
        /// After evaluating all Entity Model Create Post actions, SOLNOTEC SDK POST create post actions, and establishing SOLNOTEC SDK attributes and properties. 
        /// triggerPropertyUpdate on all SOLNOTEC SDK properties so control systems are updated.
        /// Only required for Entity Model Is Required property 'offline' instances and device drivers that don't have online state.
        /// </summary>
        public void handleInitialization()
        {
            // Just a full refresh; update() itself skips the work while the owner has an error, is
            // initializing or is unlicensed.
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->handleInitialization() instance \"" + GetSensor().Name + "\"");
            update();
        }

        #endregion handleInitialization
        #region enableDisableUI

        /// <summary>
        /// Clears or fills the enable / disable instance UI.
        /// </summary>
        /// <param name="state">enabled or disabled</param>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format(
                "\t{0}@CPLLCSDKDeviceSensorReadings->enableDisableUI() instance \"{1}\", state = {2}", 
                 CPLLCSDKExtensionUISensorCore.coreMetaName,
                 GetSensor().Name,
                 state));

            // Disabled mode swaps in an empty settings page and a status message; enabled mode
            // clears that message.
            var body = state ? uiHtml() : uiHtmlDisabled();
            var popup = state ? string.Empty : "<!-- Sensor is disabled. -->";

            // Both UI properties are written in one batch so listeners see body and message change
            // together.
            using(GetOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceCore.stUIBody]).Value = body;
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceCore.stDeviceStatusMessages]).Value = popup;
            }

            UpdateStatus(state);
        }

        string uiHtml()                                                              // defined buttons
        {
            onConsole?.Invoke(string.Format(
                "\t\t{0}@CPLLCSDKDeviceSensorReadings->HTMLenabled() instance \"{1}\"\thasHome = {2},\thasRoom = {3},\thasTileOnly = {4},\thasPin = {5}",
                CPLLCSDKExtensionUISensorCore.coreMetaName,
                GetSensor().Name,
                GetSettings().hasHome,
                GetSettings().hasRoom,
                GetSettings().hasTileOnly,
                GetSettings().hasPin));

            // A null pin code makes the ?. call yield null, which string concatenation treats as
            // empty, so the page is built without it.
            return CPLLCSDKUIX.uiHeader(GetSettings().hasHome, GetSettings().hasRoom, false, GetSettings().hasTileOnly, GetSettings().hasPin) +
                   CPLLCSDKUIX.uiPageBegin("Settings", true) +
                    GetPinCode()?.createUI(15) +
                    HTMLpower() +
                    GetTextList().createUI(12) +
                   CPLLCSDKUIX.uiPageEnd() +
                   CPLLCSDKUIX.uiFooter(string.Empty);
        }

        string HTMLpower()                                                               // power meter reset energy controls
        {
            onConsole?.Invoke(string.Format(
                "\t\t{0}@CPLLCSDKDeviceSensorReadings->HTMLpower() instance \"{1}\"\thasResetButton = {2}",
                 CPLLCSDKExtensionUISensorCore.coreMetaName,
                 GetSensor().Name,
                 GetResetButton() != null));

            // Builds the energy group only when a reset button exists.
            return GetResetButton() == null 
                ? string.Empty 
                : CPLLCSDKUIX.uiControlGroupBegin("Energy Management", 12) +
                    CPLLCSDKUIX.uiButtonGroupBegin(15) +
                        GetResetButton().createUI(18) +
                    CPLLCSDKUIX.uiButtonGroupEnd(15) +
                      CPLLCSDKUIX.uiControlGroupEnd(12);
        }

        string uiHtmlDisabled()                                                          // disabled
        {
            onConsole?.Invoke("\t\tCPLLCSDKDeviceSensorReadings->HTMLdisabled() instance \"" + GetSensor().Name + "\"");

            return CPLLCSDKUIX.uiHeader(GetSettings().hasHome, GetSettings().hasRoom) +
                   CPLLCSDKUIX.uiPageBegin("Settings", true) +
                   CPLLCSDKUIX.uiPageEnd() +
                   CPLLCSDKUIX.uiFooter(string.Empty);
        }
        #endregion enableDisableUI
        #region updateUI

        /// <summary>
        /// Sets the icon, name and status properties.
        /// </summary>
        void UpdateStatus(bool enabled)                                              // enable / disable state
        {
            // Status reads "Disabled" when disabled. The icon is iconClose only for a state sensor
            // that is on, and iconOpen otherwise, including sensors without state.
            var status = enabled ? StatusText() : "Disabled";

            var iconName = HasState() && GetSensor().isOn ? GetSettings().iconClose : GetSettings().iconOpen;

            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->updateStatus() instance \"" + GetSensor().Name + "\",\ticonName = " + iconName + "\r\n" + status); 

            using(GetOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pIconName]).Value = iconName;
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pName]).Value = GetSettings().uiTitle;
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pStatus]).Value = status;
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pStatusFriendly]).Value = status;
            }
        }

        /// <summary>
        /// Builds the first status paragraph. Example: a state sensor that is on, at 21.0 °C and 45
        /// % humidity, gives the close text, "21.0 &amp;deg;C" and "45 %" on separate lines. With
        /// no temperature or humidity reported, NoReadingsText is used, and blank entries are
        /// dropped.
        /// </summary>
        string StatusText()                                                            // first paragraph friendly text
        {
            if(!GetSensor().isAvailable)
                return "Sensor Not Available";

            var lines = new List<string>();

            if(GetSensor().hasTemperature && GetSensor().temperatureReported) lines.Add(FormatTemperature(GetSensor().temperature));
            if(GetSensor().hasHumidity && GetSensor().humidityReported) lines.Add(string.Format("{0:f0} %", GetSensor().humidity));
            if(lines.Count == 0) lines.Add(NoReadingsText());

            if(HasState()) lines.Insert(0, GetSensor().isOn ? CloseText() : OpenText());

            return string.Join(
                "\r\n", 
                lines.Where(e => !string.IsNullOrWhiteSpace(e)));
        }

        /// <summary>
        /// Settings decide the display scale, given the sensor's own scale as input.
        /// </summary>
        private bool IsCelsius() => GetSettings().isCelsius(GetSensor().isCelsius);  // display in celsius

        private string FormatTemperature(double v) =>
            string.Format("{0:f1} &deg;{1}", ConvertTemperature(v), IsCelsius() ? "C" : "F");

        /// <summary>
        /// Converts only when display and measured scales differ. E.g. 68 measured in Fahrenheit
        /// shown in Celsius: (68 − 32) × 5 / 9 = 20; 20 °C shown in Fahrenheit: 20 × 9 / 5 + 32 =
        /// 68.
        /// </summary>
        private double ConvertTemperature(double v)                                                    // convert to the display scale
        {
            return IsCelsius() != GetSensor().isCelsius
                ? IsCelsius()
                    ? (v - 32.0) * 5.0 / 9.0                                                           // to celsius
                    : v * 9.0 / 5.0 + 32.0                                                             // to fahrenheit
                : v;                                                                                   // display in temperature measured
        }

        double TemperatureValue()                                                      // temperature in the display scale
        {
            return Math.Round(ConvertTemperature(GetSensor().temperature), 1);         // to display
        }

        /// <summary>
        /// Converts to hPa with PressureFactor, then shows inHg on the Fahrenheit scale and mbar on
        /// Celsius. E.g. 101.3 kPa × 10 = 1013 hPa × 0.02953 → "29.91  inHg", or "1013  mbar".
        /// Unknown units give factor 0, so the raw value and unit are shown.
        /// </summary>
        string PressureText()                                                            // create string pressure
        {
            var units = (GetSensor().pressureUnits ?? string.Empty).Trim();              // 'kPa' - 'hPa'
            var scale = GetSettings().tempScale;                                         // set by control system

            double factor = PressureFactor(units);                                       // provider units

            if(factor > 0 && scale == CPLLCSDKDeviceCore.pUnitTemperatureFahrenheit)
                return string.Format("{0:f2}  inHg", GetSensor().pressure * factor * .02953);

            if(factor > 0 && scale == CPLLCSDKDeviceCore.pUnitTemperatureCelsius)
                return string.Format("{0:f0}  mbar", GetSensor().pressure * factor);

            return string.Format("{0:f0}  {1}", GetSensor().pressure, units).Trim();
        }

        static double PressureFactor(string units)
        {
            // Case-insensitive unit match to a multiplier into hPa; 0 marks an unrecognised unit.
            switch(units.ToLowerInvariant())
            {
                case "hpa": return 1.0;
                case "mb": return 1.0;
                case "mbar": return 1.0;
                case "kpa": return 10.0;
                case "pa": return 0.01;
                case "inhg": return 33.8639;
                case "mmhg": return 1.33322;
                case "psi": return 68.9476;
                default: return 0.0;
            }
        }

        bool HasWaterMeter() => GetSensor().waterMeter != null && GetSensor().waterMeter.isPresent;     // water meter present

        bool HasFlowRate() => GetSensor().waterMeter != null && GetSensor().waterMeter.hasFlowRate;     // water flow rate supported

        bool HasUsageToday() => GetSensor().waterMeter != null && GetSensor().waterMeter.hasUsageToday; // water usage today supported

        /// <summary>
        /// The temperature scale also picks volume units: Celsius means litres, anything else keeps
        /// gallons.
        /// </summary>
        bool IsMetric() => GetSettings().tempScale == CPLLCSDKDeviceCore.pUnitTemperatureCelsius;

        double ConvertVolume(double v) => IsMetric() ? v * 3.7854117840 : v;

        /// <summary>
        /// Metric rounds to whole litres, e.g. 2 gallons per minute → 7.57 → "8 Lpm"; otherwise one
        /// decimal in gallons, "2.0 Gpm".
        /// </summary>
        string FlowRateText(double v) => IsMetric()
            ? string.Format("{0:f0} Lpm", ConvertVolume(v))                                      // to Liters Per Minute 
            : string.Format("{0:f1} Gpm", v);

        string VolumeText(double v) => IsMetric()
            ? string.Format("{0:f0} L", ConvertVolume(v))
            : string.Format("{0:f1} G", v);

        /// <summary>
        /// Updates device driver and SOLNOTEC SDK properties, sets the UIStatus property.
        /// </summary>
        public void update()
        { 
            onConsole?.Invoke(string.Format(
                "\t{0}@CPLLCSDKDeviceSensorReadings->update() instance \"{1}\"\tdevice = {2}",
                CPLLCSDKExtensionUISensorCore.coreMetaName,
                GetSensor().Name,
                GetSensor()));

            // Skips all work while the owner has an error, is initializing or is unlicensed, so
            // none of the properties, status or events change then.
            if(GetOwner().Base._hasError || GetOwner().initializing || !GetOwner().isLicensed) return;

            try
            {
                // All property writes share one batch. Temperature is stored in the display scale
                // rounded to one decimal, flow to two and usage to one, in litres or gallons.
                // Unreported readings keep their last value.
                using(GetOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // base properties common to all device drivers                    

                    ((SOLNOTECProperty<bool>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pLicensed]).Value = GetSensor().isAvailable;
                    GetTextList().setLines(StatusLines());
                    // Reapplies the reset button's own text and icon, with its active flag
                    // following sensor availability.
                    GetResetButton()?.updateUI(GetResetButton().Value.text, GetResetButton().Value.icon, true, GetSensor().isAvailable);

                    // SOLNOTEC SDK properties, defined in the device driver Entity Model

                    if(GetSensor().hasTemperature && GetSensor().temperatureReported)
                        UpdateProperty(CPLLCSDKDeviceSensorCore.pTemperature, TemperatureValue());

                    if(GetSensor().hasHumidity && GetSensor().humidityReported)
                        UpdateProperty(CPLLCSDKDeviceSensorCore.pHumidity, GetSensor().humidity);

                    if(HasFlowRate() && GetSensor().waterMeter.flowRateReported)
                        UpdateProperty(CPLLCSDKDeviceSensorCore.pFlowRate, Math.Round(ConvertVolume(GetSensor().waterMeter.flowRate), 2));
                    
                    if(HasUsageToday() && GetSensor().waterMeter.usageTodayReported)
                        UpdateProperty(CPLLCSDKDeviceSensorCore.pUsageToday, Math.Round(ConvertVolume(GetSensor().waterMeter.usageToday), 1));
                    
                    if(HasState())
                        UpdateProperty(CPLLCSDKDeviceSensorCore.pState, GetSensor().isOn);
                }

                // Status, events and battery are updated after the batch, each using the
                // enable/disable state (true when there is no control).
                UpdateStatus(GetEnableDisable()?.State ?? true);

                UpdateChangeEvents();                                                // update change events

                GetBattery().SyncBatteryState(GetSensor().isAvailable && (GetEnableDisable()?.State ?? true));
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings->update() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }

        /// <summary>
        /// Second paragraph: empty when the sensor is unavailable. Otherwise it holds the state
        /// line, each supported reading, the battery text if any, and a last-seen line. The
        /// last-seen line is left out while lastSeen is DateTime.MinValue. It shows only the time
        /// when lastSeen is today, and the full date and time otherwise.
        /// </summary>
        List<string> StatusLines()                                               // second paragraph last message plus
        {
            var lines = new List<string>();

            if(!GetSensor().isAvailable)
                return lines;

            if(HasState()) lines.Add(CPLLCSDKExtensionUIBase.friendlyName(GetSettings().coverType, GetSensor().isOn ? CloseText() : OpenText()));
            lines.AddRange(ReadingLines(false));

            var batteryText = GetBattery().DescribeBattery();
            if(batteryText != null)
                lines.Add(batteryText);

            if(GetSensor().lastSeen != DateTime.MinValue)
                lines.Add(GetSensor().lastSeen.Date == DateTime.Today
                    ? string.Format("Online, seen today, {0:t}, " + CPLLCSDK.APP_VERSION, GetSensor().lastSeen)
                    : string.Format("Online, last seen {0:g}, " + CPLLCSDK.APP_VERSION, GetSensor().lastSeen));

            return lines;
        }

        /// <summary>
        /// Each entry is included when supported, or always when forceAll is true. Unreported
        /// entries show "n/r", and the formatter delegate runs only when the reading is reported.
        /// Meter groups are skipped entirely when their meter is null.
        /// </summary>
        List<string> ReadingLines(bool forceAll)                               // create each UI reading
        {
            var lines = new List<string>();

            Action<bool, bool, string, Func<string>> o = (hv, rp, f, r) =>      // has value, is reported, friendly, instance function
            {
                if(!hv && !forceAll) return;
                lines.Add(string.Format("{0}: {1}", f, rp ? r() : "n/r"));
            };

            o(GetSensor().hasTemperature,             GetSensor().temperatureReported,              CPLLCSDKDeviceSensorCore.nTemperature,
                                                                                                    () => FormatTemperature(GetSensor().temperature));
            o(GetSensor().hasHumidity,                GetSensor().humidityReported,                 CPLLCSDKDeviceSensorCore.nHumidity,
                                                                                                    () => string.Format("{0:f0}  %", GetSensor().humidity));
            o(GetSensor().hasAbsoluteHumidity,        GetSensor().absoluteHumidityReported,         "Absolute Humidity",
                                                                                                    () => string.Format("{0:f1} g/m3", GetSensor().absoluteHumidity));
            o(GetSensor().hasLightLevel,              GetSensor().lightLevelReported,               "Lux Brightness", () => string.Format("{0:f1} Lux", GetSensor().lightLevel));
            o(GetSensor().hasRelativeLight,           GetSensor().relativeLightReported,            "Relative Light", () => string.Format("{0:f0}  %", GetSensor().relativeLight));
            o(GetSensor().hasLightColorTemperature,   GetSensor().lightColorTemperatureReported,    "Color Temperature",
                                                                                                    () => string.Format("{0:f0} K", GetSensor().lightColorTemperature));
            o(GetSensor().hasPressure,                GetSensor().pressureReported,                 "Pressure",       PressureText);
            o(GetSensor().hasInternalPhotosensor,     GetSensor().internalPhotosensorReported,      "Internal Photosensor",
                                                                                                    () => string.Format("{0:f1}  V", GetSensor().internalPhotosensor));
            o(GetSensor().hasExternalPhotosensor,     GetSensor().externalPhotosensorReported,      "External Photosensor",
                                                                                                    () => string.Format("{0:f1}  V", GetSensor().externalPhotosensor));

            var ar = GetSensor().airQuality;                                        // air quality sensor meter readings

            if(ar != null)
            {
                o(ar.hasIndex,                  ar.indexReported,                       "Air Quality Index",
                                                                                        () => string.Format("{0:f0}  AQI", ar.index));
                o(ar.hasVoc,                    ar.vocReported,                         "VOC",
                                                                                        () => string.Format("{0:f0}  p/Billion", ar.voc));
                o(ar.hasCarbonDioxide,          ar.carbonDioxideReported,               "CO2",
                                                                                        () => string.Format("{0:f0}  p/Million", ar.carbonDioxide));
                o(ar.hasCarbonMonoxide,         ar.carbonMonoxideReported,              "CO",
                                                                                        () => string.Format("{0:f0}  mg/m3", ar.carbonMonoxide));
                o(ar.hasRadon,                  ar.radonReported,                       "Radon",
                                                                                        () => string.Format("{0:f1}  Bq/m3", ar.radon));
                o(ar.hasPm10,                   ar.pm10Reported,                        "PM10",
                                                                                        () => string.Format("{0:f1} μg/m3", ar.pm10));
                o(ar.hasPm2p5,                  ar.pm2p5Reported,                       "PM2.5",
                                                                                        () => string.Format("{0:f1} μg/m3", ar.pm2p5));

                // Active air-quality warnings are appended after the readings, one "WARNING:" line
                // each; a null list adds nothing.
                foreach(var warning in ar.activeWarnings ?? new List<string>())
                    lines.Add("WARNING: " + warning);
            }

            var pr = GetSensor().powerMeter;                                            // power meter readings

            if(pr != null)
            {
                o(pr.hasVoltage,                pr.voltageReported,                     "Voltage",        () => string.Format("{0:f1}  V", pr.voltage));
                o(pr.hasAmperage,               pr.amperageReported,                    "Amps",           () => string.Format("{0:f3}  A", pr.amperage));
                o(pr.hasPower,                  pr.powerReported,                       "Watts",          () => string.Format("{0:f0}  W", pr.power));
                o(pr.hasEnergy,                 pr.energyReported,                      "kWh",            () => string.Format("{0:f3} kWh", pr.energy));
                o(pr.hasFrequency,              pr.frequencyReported,                   "Frequency",      () => string.Format("{0:f2} Hz", pr.frequency));
            }

            var wr = GetSensor().waterMeter;                                         // water meter readings

            if(wr != null)
            {
                o(wr.hasFlowRate,               wr.flowRateReported,                    "Flow Rate",      () => FlowRateText(wr.flowRate));
                o(wr.hasUsageToday,             wr.usageTodayReported,                  "Usage Today",    () => VolumeText(wr.usageToday));
                o(wr.hasUsageMonth,             wr.usageMonthReported,                  "Usage Month",    () => VolumeText(wr.usageMonth));
            }

            return lines;
        }

        void UpdateChangeEvents()                                                // update instance change events
        {
            // While the sensor is unavailable or disabled, events are not updated, so they keep
            // their last state.
            if(!GetSensor().isAvailable || !(GetEnableDisable()?.State ?? true)) return;

            if(HasState())
                GetStateEvent()?.Update(GetSensor().isOn);                       // open / close, off / on

            // Only entries with an event, a threshold, a supported value and a reported reading
            // are compared; the Where order keeps IsReported and ReadValue from running on a
            // missing meter.
            foreach(ReadingDescriptor r in GetReadings().Where(e => e.ChangeEvent != null && e.Threshold.HasValue && e.HasValue() && e.IsReported()))
            {
                double v = r.ReadValue();

                // Above rules are on when the value exceeds the threshold and below rules when it
                // falls under it. E.g. with threshold 18, a reading of 17.5 turns a below event on
                // and an above event off; a reading equal to the threshold turns both off.
                r.ChangeEvent?.Update(r.Inverted ? v < r.Threshold.Value : v > r.Threshold.Value);
            }
        }
        #endregion update
        #region updateUIInitialize

        /// <summary>
        /// Called the first time INSTANCE PROPERTY device driver extensions with UIs are processed only.
        /// SOLNOTEC SDK instance properties are initialized here.
        /// </summary>
        public void updateUIInitialize()
        {
            // Sets the name and initializes each component's UI in one batch, refreshes the
            // status, then marks the owner initialized so updateUI does not repeat this.
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->updateUIInitialize() instance \"" + GetSensor().Name + "\",\tuiTitle = " + GetSettings().uiTitle);

            // update instance properties

            using(GetOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)GetOwner().Properties[CPLLCSDKDeviceSensorCore.pName]).Value = GetSettings().uiTitle;

                GetEnableDisable()?.initializeUI();

                GetPinCode()?.initializeUI();

                GetTextList().initializeUI();
                GetResetButton()?.initializeUI();
            }

            UpdateStatus(GetEnableDisable()?.State ?? true);

            GetOwner().isInitialized = true;                                         // one time initialization flag
        }
        #endregion updateUIInitialize
        #region updateUI

        /// <summary>
        /// Refreshes all device driver and SOLNOTEC SDK read only properties to the UI, buttons excepted.
        /// </summary>
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke(string.Format(
                    "\t{0}@CPLLCSDKDeviceSensorReadings->updateUI() instance \"{1}\"\tHasError = {2} - Initializing = {3} - IsLicensed = {4} - IsEnabled = {5}",
                      CPLLCSDKExtensionUISensorCore.coreMetaName,
                      GetSensor().Name,
                      GetOwner().Base._hasError,
                      GetOwner().initializing,
                      GetOwner().isLicensed,
                      GetOwner().isEnabled));

                // Uses the same guard as update(), so nothing changes while the owner has an
                // error, is initializing or is unlicensed.
                if(GetOwner().Base._hasError || GetOwner().initializing || !GetOwner().isLicensed) return;

                if(!GetOwner().isInitialized)
                    updateUIInitialize();

                using(GetOwner().Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // The pin code refresh is batched separately before update(), which opens its
                    // own batch.
                    GetPinCode()?.updateUI(true, true);
                }

                update();
            }
            catch(Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceSensorReadings->updateUI() instance \"" + GetSensor().Name + "\" failure", e);
            }
        }
        #endregion updateUI
        #region actionStateEnableDisable

        /// <summary>
        /// On off, off on state changes.
        /// </summary>
        /// <param name="value">current state</param>
        private void OnStateChanged(bool value)
        {
            onConsole?.Invoke(string.Format(
                "\t{0}@CPLLCSDKDeviceSensorReadings->actionStateEnableDisable() instance \"{1}\",\tvalue = {2}",
                    CPLLCSDKExtensionUISensorCore.coreMetaName,
                    GetSensor().Name,
                    value));

            // Rebuilding the UI also refreshes the status for the new state.
            enableDisableUI(value);                                                 // clears or fills Room UI page
        }
        #endregion actionStateEnableDisable
        #region actionButtonPress

        void OnButtonPressed()                                                  // power meter reset energy
        {
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->actionButtonPress() instance \"" + GetSensor().Name + "\"");

            // Pressing the button extends the pin timer before the reset runs, and ResetEnergy may
            // still do nothing if the sensor is disabled or unavailable.
            GetPinCode()?.timerExtend();

            ResetEnergy();
        }
        #endregion actionButtonPress
        #region actionPinLocked / actionPinUnlocked

        void OnPinLocked()
        {
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->actionPinLocked() instance \"" + GetSensor().Name + "\"");
            // Both lock and unlock copy the pin component's current hasPinCode into settings,
            // which uiHtml passes to the page header.
            GetSettings().hasPin = GetPinCode().hasPinCode;
        }

        void OnPinUnlocked()
        {
            onConsole?.Invoke("\tCPLLCSDKDeviceSensorReadings->actionPinUnlocked() instance \"" + GetSensor().Name + "\"");
            GetSettings().hasPin = GetPinCode().hasPinCode;
        }
        #endregion actionPinLocked / actionPinUnlocked

        // device driver and readings predicates

        #region device driver and readings predicates

        bool HasTemperature() => GetSensor().hasTemperature;

        /// <summary>
        /// Above and below predicates read the same source. The direction comes only from each
        /// descriptor's Inverted flag, and the temperature readers return the display scale.
        /// </summary>
        bool TemperatureReported() => GetSensor().temperatureReported;

        double TemperatureReading() => ConvertTemperature(GetSensor().temperature);

        bool HasTemperatureBelow() => GetSensor().hasTemperature;

        bool TemperatureBelowReported() => GetSensor().temperatureReported;

        double TemperatureBelowReading() => ConvertTemperature(GetSensor().temperature);

        bool HasHumidity() => GetSensor().hasHumidity;

        bool HumidityReported() => GetSensor().humidityReported;

        double HumidityReading() => GetSensor().humidity;

        bool HasHumidityBelow() => GetSensor().hasHumidity;

        bool HumidityBelowReported() => GetSensor().humidityReported;

        double HumidityBelowReading() => GetSensor().humidity;

        bool HasPower() => GetSensor().powerMeter != null && GetSensor().powerMeter.hasPower;

        /// <summary>
        /// These reported and reading accessors assume a non-null meter, so they are only reached
        /// after the matching Has check succeeds.
        /// </summary>
        bool PowerReported() => GetSensor().powerMeter.powerReported;

        double PowerReading() => GetSensor().powerMeter.power;

        bool HasCo2() => GetSensor().airQuality != null && GetSensor().airQuality.hasCarbonDioxide;

        bool Co2Reported() => GetSensor().airQuality.carbonDioxideReported;

        double Co2Reading() => GetSensor().airQuality.carbonDioxide;

        bool HasRadon() => GetSensor().airQuality != null && GetSensor().airQuality.hasRadon;

        bool RadonReported() => GetSensor().airQuality.radonReported;

        double RadonReading() => GetSensor().airQuality.radon;

        bool HasPm25() => GetSensor().airQuality != null && GetSensor().airQuality.hasPm2p5;

        bool Pm25Reported() => GetSensor().airQuality.pm2p5Reported;

        double Pm25Reading() => GetSensor().airQuality.pm2p5;

        bool HasFlowRateValue() => GetSensor().waterMeter != null && GetSensor().waterMeter.hasFlowRate;

        bool FlowRateReported() => GetSensor().waterMeter.flowRateReported;

        /// <summary>
        /// Flow and usage thresholds are compared in display units, litres when the scale is
        /// Celsius, so a threshold must be entered in the same unit.
        /// </summary>
        double FlowRateReading() => ConvertVolume(GetSensor().waterMeter.flowRate);

        bool HasUsageTodayValue() => GetSensor().waterMeter != null && GetSensor().waterMeter.hasUsageToday;

        bool UsageTodayReported() => GetSensor().waterMeter.usageTodayReported;

        double UsageTodayReading() => ConvertVolume(GetSensor().waterMeter.usageToday);
        #endregion device driver and readings predicates
    }
}
