/*
 * Wraps a paired sensor (contact, occupancy, water or generic) as a configurable entity, backed
 * either by a native CPLLCSDKDeviceSensor or by a readings object; isNative decides every branch.
 * configure builds the native sensor for the current Kind and registers ApplyConfigurationItems as
 * its configuration callback. When a configuration step leaves eDict empty, the backend is
 * initialised, the definition change is raised and polling begins. On the readings path the stored
 * display texts are then replayed and onApplied is raised. setDisplay lets callers change the live
 * text for a state, keyed by that state's default label.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension
    {
        private SOLNOTECSensorDevice sensorDevice;

        private CPLLCSDKDeviceSensorReadings readings;

        private CPLLCSDKDeviceSensor nativeSensor;

        /// <summary>
        /// Each entry holds the live key, the default label and the current text, in that order.
        /// setDisplay finds an entry by its default label and overwrites the third slot, and
        /// resetDisplay pushes every third slot to its key. The third slot starts empty and is
        /// changed in place, so these arrays carry state from one call to the next.
        /// </summary>
        private readonly List<string[]> displayTexts = new List<string[]>
        {
            new string[]
            {
                "paired.open.text",
                "Open",
                string.Empty
            },
            new string[]
            {
                "paired.close.text",
                "Closed",
                string.Empty
            },
            new string[]
            {
                "paired.on.text",
                "Wet",
                string.Empty
            },
            new string[]
            {
                "paired.off.text",
                "Dry",
                string.Empty
            }
        };

        /// <summary>
        /// Starts as none. configure passes it to the native sensor when that sensor is built.
        /// </summary>
        private SOLNOTECSensorKind kind = SOLNOTECSensorKind.none;

        /// <summary>
        /// Raised only at the end of a readings-path configuration, after polling starts and the
        /// display is reset. The native path never raises it.
        /// </summary>
        public Action<CPLLCSDKPairedSensor> onApplied;

        /// <summary>
        /// Delegates to the fuller constructor, with the owner's useNativeSensors flag deciding the
        /// backend. The kind, text, icon, display and attribute arguments are all optional and are
        /// passed through unchanged.
        /// </summary>
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing = false, SOLNOTECSensorKind kind = SOLNOTECSensorKind.none, string textOn = null, string textOff = null, string type = null, string iconOn = null, string iconOff = null, IEnumerable<KeyValuePair<string, string>> display = null, Action<CPLLCSDKPairedSensor> addAttributes = null) : this(owner, device, testing, owner.useNativeSensors, kind, textOn, textOff, type, iconOn, iconOff, display, addAttributes)
        {

        }

        private SOLNOTECSensorDevice getSensor()
        {
            return sensorDevice;
        }

        private void setSensor(SOLNOTECSensorDevice value)
        {
            sensorDevice = value;
        }

        private CPLLCSDKDeviceSensorReadings getReadings()
        {
            return readings;
        }

        private void setReadings(CPLLCSDKDeviceSensorReadings value)
        {
            readings = value;
        }

        private CPLLCSDKDeviceSensor getNative()
        {
            return nativeSensor;
        }

        private void setNative(CPLLCSDKDeviceSensor value)
        {
            nativeSensor = value;
        }

        public SOLNOTECSensorKind Kind
        {
            get
            {
                return kind;
            }
        }

        private void setKind(SOLNOTECSensorKind value)
        {
            kind = value;
        }

        public SOLNOTECSensorDevice Sensor
        {
            get
            {
                return getSensor();
            }
        }

        /// <summary>
        /// True only once configure has stored a native sensor. When it is false, every call goes
        /// to the readings object.
        /// </summary>
        public bool isNative
        {
            get
            {
                return getNative() != null;
            }
        }

        public override string ToString()
        {
            return "Sensor => " + getSensor().Name;
        }

        /// <summary>
        /// Maps a sensor kind to its on and off labels, falling back to On/Off for none and any
        /// other kind. For example, occupancy gives textOn "Occupied" and textOff "Vacant", and
        /// water gives "Wet" and "Dry".
        /// </summary>
        internal static void getDefaultTexts(SOLNOTECSensorKind sensorKind, out string textOn, out string textOff)
        {
            switch (sensorKind)
            {
                case SOLNOTECSensorKind.contactClosure:
                    textOn = "Open";
                    textOff = "Closed";
                    return;
                case SOLNOTECSensorKind.occupancy:
                    textOn = "Occupied";
                    textOff = "Vacant";
                    return;
                case SOLNOTECSensorKind.water:
                    textOn = "Wet";
                    textOff = "Dry";
                    return;
                default:
                    textOn = "On";
                    textOff = "Off";
                    return;
            }
        }

        /// <summary>
        /// Prepares the native path. All action, event, UI, click, tile, pin and default-placement
        /// flags are turned off, and polling is offered only when the sensor supports it. The
        /// native sensor is built for the current Kind and given ApplyConfigurationItems as its
        /// callback, so later configuration steps come back here.
        /// </summary>
        private void configure()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSensor => {0} : {1} : configure [kind:{2}]", "Span.Platform.Extension", getSensor().Name, Kind));
            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.coverType = "Sensor";
            Settings.hasActions = false;
            Settings.hasEvents = false;
            Settings.hasUi = false;
            Settings.hasClick = false;
            Settings.hasTileOnly = false;
            Settings.hasPin = false;
            Settings.defHome = false;
            Settings.defRoom = false;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defTileOnly = false;
            Settings.promptPolling = getSensor().hasPolling;
            removePropertiesUI();
            setNative(new CPLLCSDKDeviceSensor(this, getSensor(), Kind));
            getNative().establishAttributes(new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
        }

        public override void updateDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedSensor => " + getSensor().Name + " : updateDevice");
            // The cast throws InvalidCastException if the device is not a SOLNOTECSensorDevice.
            setSensor((SOLNOTECSensorDevice)device);
        }

        /// <summary>
        /// Routes the active backend's console and exception output to this wrapper before linking
        /// it. Exceptions are caught and reported under "Link".
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSensor => {0} : {1} : Link [{2} / {3}]", new object[]
            {
                "Span.Platform.Extension",
                getSensor().Name,
                isTesting,
                isNative
            }));
            // Copied once here, so a later updateDevice does not rename the entity.
            _name = getSensor().Name;
            try
            {
                if (getNative() != null)
                {
                    getNative().onConsole = toConsole;
                    getNative().onException = onException;
                    getNative().Link();
                }
                else
                {
                    getReadings().onConsole = toConsole;
                    getReadings().onException = onException;
                    getReadings().Link();
                }
            }
            catch (Exception ex)
            {
                onException("Link", ex);
            }
        }

        public override void onLicenseExpired()
        {
            onConsole?.Invoke("CPLLCSDKPairedSensor => " + getSensor().Name + " : onLicenseExpired");
            if (getNative() != null)
            {
                getNative().licenseStateChanged(false);
                return;
            }
            base.onLicenseExpired();
        }

        /// <summary>
        /// Unlike the security wrapper, regaining the licence only notifies the native sensor.
        /// Fresh state reaches it on the next Update or onUpdate.
        /// </summary>
        public override void onIsLicensed()
        {
            onConsole?.Invoke("CPLLCSDKPairedSensor => " + getSensor().Name + " : onIsLicensed");
            if (getNative() != null)
            {
                getNative().licenseStateChanged(true);
                return;
            }
            base.onIsLicensed();
        }

        /// <summary>
        /// The "command" step returns null with nothing applied. Otherwise the base applies the
        /// values, and initialisation runs only if eDict ends up empty. The native path updates the
        /// sensor directly, without resendProperties. The readings path also replays the display
        /// texts and raises onApplied.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSensor => {0} : {1} : ApplyConfigurationItems : [{2} - {3}]", new object[]
            {
                "Span.Platform.Extension",
                getSensor().Name,
                action,
                stepId
            }));
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0 && getNative() != null)
            {
                getNative().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                getNative().Update();
                if (getSensor().hasPolling)
                {
                    getSensor().pollingUpdate();
                }
                return handleApplyConfigurationItemsReturn();
            }
            if (eDict.Count == 0)
            {
                getReadings().RetrieveAttributes();
                getReadings().establishActions();
                getReadings().establishEvents();
                getReadings().handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                if (getSensor().hasPolling)
                {
                    getSensor().pollingUpdate();
                }
                // Replays any texts set through setDisplay before configuration finished, now that
                // the readings backend is initialised.
                resetDisplay();
                onApplied?.Invoke(this);
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The native sensor is refreshed only while licensed. The readings object updates whatever
        /// the licence state.
        /// </summary>
        public override void Update()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSensor => {0} : {1} : Update() [ES:{2} / IL:{3} / IA: {4}]", new object[]
            {
                "Span.Platform.Extension",
                getSensor().Name,
                isNative,
                isLicensed,
                getSensor().isAvailable
            }));
            if (getNative() != null)
            {
                if (isLicensed)
                {
                    updateNative();
                }
            }
            else
            {
                getReadings().update();
            }
        }

        public override void onInitialize()
        {
            onConsole?.Invoke("CPLLCSDKPairedSensor => " + getSensor().Name + " : onInitialize");
            // Like onUpdate, this refreshes the native sensor without checking isLicensed.
            if (getNative() != null)
            {
                updateNative();
                return;
            }
            getReadings().updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke("CPLLCSDKPairedSensor => " + getSensor().Name + " : onUpdate [Interlock]");
            if (getNative() != null)
            {
                updateNative();
                return;
            }
            getReadings().updateUI();
        }

        /// <summary>
        /// Refreshes the native sensor, then calls resendProperties so published properties follow
        /// the new readings.
        /// </summary>
        private void updateNative()
        {
            getNative().Update();
            resendProperties();
        }

        /// <summary>
        /// Looks the entry up by its default label, so title must be "Open", "Closed", "Dry" or
        /// "Wet"; any other title does nothing. A null text is stored as empty. The text is always
        /// stored, but it is pushed live only on the readings path, and only when io is set. For
        /// example, setDisplay("Wet", "Leak") stores "Leak" under paired.on.text, as wet is the water
        /// kind's on state.
        /// </summary>
        public void setDisplay(string title, string text)
        {
            onConsole?.Invoke("CPLLCSDKPairedSensor => " + getSensor().Name + " : Broadcasting [" + title + "]: " + text + "...");
            string[] entry = displayTexts.FirstOrDefault(f => f[1] == title);
            if (entry == null)
            {
                return;
            }
            entry[2] = (text ?? string.Empty);
            if (getNative() == null)
            {
                io?.setLive(entry[0], entry[2]);
            }
        }

        /// <summary>
        /// Sends every stored text, including empty ones, to its live key. Nothing is sent while io
        /// is null.
        /// </summary>
        private void resetDisplay()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedSensor => {0} : {1} : Resetting : Count = {2}", "Span.Platform.Extension", getSensor().Name, displayTexts.Count));
            foreach (string[] entry in displayTexts)
            {
                io?.setLive(entry[0], entry[2]);
            }
        }
    }
}
