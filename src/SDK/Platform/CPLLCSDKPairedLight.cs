/*
 * Wraps a relay shown as a light as a configurable entity backed by CPLLCSDKDeviceLight. Its
 * configuration keeps "As Light" (on); each completed configuration raises onApplied, through which
 * the platform learns whether the relay stays a light. created is told once the light is linked.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECRelayAsLight lightDevice;
        private readonly CPLLCSDKDeviceLight light;
        private readonly Action<CPLLCSDKPairedLight> created;

        /// <summary>Raised after each configuration that leaves no errors.</summary>
        public Action<CPLLCSDKPairedLight> onApplied;

        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECRelayAsLight device, bool testing, Action<CPLLCSDKPairedLight> created) : base(owner, device.ID)
        {
            Device = device;
            lightDevice = device;
            this.created = created;
            Base = this;
            Entity = this;
            disposeWrapper = () => light?.Dispose();
            _module = "Paired.Light";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Light;
            Settings.isDevice = true;
            Settings.coverType = "Light";
            Settings.promptPolling = device.Relay.hasPolling;
            removePropertiesUI();
            light = new CPLLCSDKDeviceLight(this, device);
            light.addAttributes = () => io.addAsLight(true);
            light.establishAttributes(ApplyConfigurationItems);
        }

        public SOLNOTECRelayAsLight Light { get { return lightDevice; } }

        /// <summary>The installer's "As Light" choice.</summary>
        public bool asLight { get { return io.getBool(CPLLCIO.cLight); } }

        public override string ToString()
        {
            return "Light => " + lightDevice.Name;
        }

        public override void Link()
        {
            _name = lightDevice.Name;
            try
            {
                lightDevice.sync();
                light.onConsole = toConsole;
                light.onException = onException;
                light.Link();
                created?.Invoke(this);
            }
            catch (Exception ex)
            {
                onException("Link", ex);
            }
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                light.handleInitialization();
                base.RaiseDefinitionChangedEvent();
                Update();
                onApplied?.Invoke(this);
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>The relay's state, shown on the light.</summary>
        public override void onUpdate()
        {
            lightDevice.sync();
            light.Update();
        }
    }
}
