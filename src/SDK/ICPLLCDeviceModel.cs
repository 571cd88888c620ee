/*
 * The two shapes of a device's backend that a paired wrapper drives: a model the host shows
 * natively (it follows the licence itself and refreshes on Update), and a page the framework
 * builds (attributes, actions, events and a UI refreshed by update and updateUI).
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    public interface ICPLLCDeviceModel
    {
        void setOutput(Action<string> console, Action<string, Exception> exception);
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void Link();
        void licenseStateChanged(bool state);
        void handleInitialization();
        void Update();
    }

    public interface ICPLLCDevicePage
    {
        void setOutput(Action<string> console, Action<string, Exception> exception);
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void establishProperties();
        void Link();
        void RetrieveAttributes();
        void establishActions();
        void establishEvents();
        void handleInitialization();
        void update();
        void updateUI();
        void updateUIInitialize();
    }
}
