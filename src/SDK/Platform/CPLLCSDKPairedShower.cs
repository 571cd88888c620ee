/*
 * Wraps a paired shower as a configurable entity backed only by a CPLLCSDKDeviceShower, so there
 * is no native branch anywhere. Room placement, pin prompting, actions and events are enabled, and
 * polling is never offered. The shower is built in the constructor with ApplyConfigurationItems as
 * its configuration callback. When a step leaves eDict empty, the shower's attributes, actions and
 * events are set up and the definition change is raised. Update and the two UI callbacks forward
 * straight to the shower without checking the licence.
 */
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedShower : CPLLCSDKPlatformExtension
    {
        private SOLNOTEC.BaseClass.SOLNOTECShowerDevice showerDevice;

        private CPLLCSDKDeviceShower shower;

        /// <summary>
        /// The wrapper fields are set first. setDevice must come before the shower is created,
        /// because the shower is built from showerDevice. The temperature scale is copied from the
        /// owner only here.
        /// </summary>
        public CPLLCSDKPairedShower(CPLLCSDKPlatform owner, SOLNOTEC.BaseClass.SOLNOTECShowerDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            setDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeShower;
            _module = "Paired.Shower";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;
            Settings.tempScale = owner.tempScale;
            Settings.ui = "Shower";
            Settings.coverType = "Shower";
            Settings.uiTitle = "Shower";
            Settings.isDevice = true;
            Settings.iconClose = "Shower";
            Settings.iconOpen = "Shower";
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = true;
            Settings.promptAuto = false;
            Settings.promptAutoSeconds = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            shower = new CPLLCSDKDeviceShower(Base, showerDevice);
            shower.establishAttributes(ApplyConfigurationItems);
            shower.establishProperties();
        }

        private SOLNOTEC.BaseClass.SOLNOTECShowerDevice getDevice()
        {
            return showerDevice;
        }

        private void setDevice(SOLNOTEC.BaseClass.SOLNOTECShowerDevice value)
        {
            showerDevice = value;
        }

        private CPLLCSDKDeviceShower getShower()
        {
            return shower;
        }

        private void setShower(CPLLCSDKDeviceShower value)
        {
            shower = value;
        }

        public override string ToString()
        {
            return "Shower => " + getDevice().Name;
        }

        public override void updateDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedShower => " + getDevice().Name + " : updateDevice");
            setDevice((SOLNOTEC.BaseClass.SOLNOTECShowerDevice)device);
        }

        public override void Link()
        {
            // Unlike the other paired wrappers, this does not catch exceptions, so any exception
            // from shower.Link reaches the caller.
            onConsole?.Invoke(string.Format("CPLLCSDKPairedShower => {0} : {1} : Link [{2}]", "Paired.Shower", getDevice().Name, isTesting));
            _name = getDevice().Name;
            shower.onConsole = toConsole;
            shower.onException = onException;
            shower.Link();
        }

        /// <summary>
        /// The "command" step returns null with nothing applied. Otherwise the base applies the
        /// values, and only if eDict is then empty is the shower fully set up and onEnd run. No
        /// polling is started on this path.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKPairedShower => {0} : {1} : ApplyConfigurationItems : [{2} - {3}]", new object[]
            {
                "Paired.Shower",
                getDevice().Name,
                action,
                stepId
            }));
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                shower.RetrieveAttributes();
                shower.establishActions();
                shower.establishEvents();
                shower.handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// There is no licence check; the shower updates in every licence state.
        /// </summary>
        public override void Update()
        {
            shower.update();
        }

        public override void onInitialize()
        {
            shower.updateUIInitialize();
        }

        public override void onUpdate()
        {
            shower.updateUI();
        }

        /// <summary>
        /// Registered as disposeWrapper in the constructor. It releases only the shower.
        /// </summary>
        private void disposeShower()
        {
            shower?.Dispose();
        }
    }
}
