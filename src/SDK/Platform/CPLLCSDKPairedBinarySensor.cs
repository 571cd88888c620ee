/*
 * Wraps a paired on/off sensor (a relay that only reports) as a sensor the host shows natively,
 * through CPLLCSDKDeviceSensor: by default a contact closure; a caller may name another kind and
 * units. The state's texts are the kind's. As the native sensor wrapper does, it refreshes only
 * while licensed.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Wraps a relay device as a native sensor by handing the work to one CPLLCSDKDeviceSensor. The
    /// constructor fills the settings, builds the sensor and registers its attributes with this
    /// wrapper's ApplyConfigurationItems. Link sends the sensor's output through this wrapper, and
    /// licence changes are passed to it. A configuration step that leaves eDict empty initialises
    /// the sensor, raises the definition change and then refreshes it.
    /// </summary>
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECRelayDevice sensorDevice;
        private readonly CPLLCSDKDeviceSensor sensor;

        /// <summary>
        /// Defaults to a contact closure with no units.
        /// </summary>
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : this(owner, device, testing, SOLNOTECSensorKind.contactClosure, SensorUnits.none)
        {
        }

        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, SOLNOTECSensorKind kind, SensorUnits units) : base(owner, device.ID)
        {
            Device = device;
            sensorDevice = device;
            Base = this;
            Entity = this;
            // The null check covers a dispose that runs before the sensor is assigned further
            // down.
            disposeWrapper = () => sensor?.Dispose();
            _module = "Paired.BinarySensor";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.isDevice = true;
            Settings.coverType = "Sensor";
            Settings.promptPolling = device.hasPolling;
            // The kind's close and open texts are written into Settings before the sensor is
            // built.
            CPLLCSDKPairedSensor.getDefaultTexts(kind, out Settings.textClose, out Settings.textOpen);
            removePropertiesUI();
            sensor = new CPLLCSDKDeviceSensor(this, device, kind, units);
            // The sensor's configuration items are applied through this class's override below.
            sensor.establishAttributes(ApplyConfigurationItems);
        }

        public override string ToString()
        {
            return "BinarySensor => " + sensorDevice.Name;
        }

        public override void Link()
        {
            // The name is taken from the device at link time. Any exception from the sensor's Link
            // is reported through onException and is not thrown.
            _name = sensorDevice.Name;
            try
            {
                sensor.onConsole = toConsole;
                sensor.onException = onException;
                sensor.Link();
            }
            catch (System.Exception ex)
            {
                onException("Link", ex);
            }
        }

        public override void onLicenseExpired()
        {
            sensor.licenseStateChanged(false);
        }

        public override void onIsLicensed()
        {
            sensor.licenseStateChanged(true);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The "command" step returns null at once, without the base apply or a refresh.
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // Initialisation, the definition change and the refresh happen only when eDict is
            // empty after the base apply, and in that order.
            if (eDict.Count == 0)
            {
                sensor.handleInitialization();
                base.RaiseDefinitionChangedEvent();
                sensor.Update();
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            // Update refreshes only while licensed, while onUpdate below refreshes without that
            // check.
            if (isLicensed)
            {
                sensor.Update();
            }
        }

        public override void onUpdate()
        {
            sensor.Update();
        }
    }
}
