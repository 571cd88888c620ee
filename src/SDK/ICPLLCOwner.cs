/*
 * The owner that every device entity works through: the shared settings, the entity's
 * properties, events and actions, the extension's configuration (io, opened by beginExtension and
 * closed by endExtension with the apply callback), polling, and the licence, enabled and
 * initialisation state. CPLLCSDKExtensionBase implements it.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK
{
    public interface ICPLLCOwner
    {
        CPLLCSDKDeviceSettings Settings { get; }
        bool isTesting { get; }
        bool isLicensed { get; }
        bool isEnabled { get; }
        bool initializing { get; }
        bool isInitialized { get; set; }

        IDictionary<string, SOLNOTECPropertyBase> Properties { get; }
        IDictionary<string, SOLNOTECEvent> Events { get; }
        IDictionary<string, SOLNOTECAction> Actions { get; }

        CPLLCSDKExtensionBase Base { get; }
        CPLLCIO io { get; }

        void beginExtension(bool newStep = true, bool polling = false);
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

        void pollingExtension();
        void startPolling();
        void stopPolling();
    }

    /// <summary>A device entity that links to its device and follows the licence.</summary>
    public interface ICPLLCDevice
    {
        void Link();
        void licenseStateChanged(bool state);
    }

    /// <summary>A device entity's part in the extension's configuration, surface and UI.</summary>
    public interface ICPLLCDeviceExtension
    {
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void RetrieveAttributes();
        void establishProperties();
        void establishActions();
        void establishEvents();
        void handleInitialization();
        void enableDisableUI(bool state);
        void update();
        void updateUIInitialize();
        void updateUI();
    }
}
