/*
 * Wraps a paired relay (a circuit, a switch) as a configurable entity shown through the relay page:
 * its toggle closes (on) and opens (off) the relay. A plain relay also offers "As Light"; each
 * completed configuration hands that choice to the platform, which shows the relay as a light or
 * back as this wrapper (remake). CPLLCSDKPairedOutlet is the same relay shown as an outlet.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECRelayDevice relayDevice;
        private readonly CPLLCSDKDeviceRelay relay;

        /// <summary>
        /// Shows the relay as a Switch; remake rebuilds the same kind of wrapper for the same owner
        /// and device, passing the debugging flag on as testing.
        /// </summary>
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : this(owner, device, testing, DeviceUxCategory.Switch, "Switch")
        {
            remake = debugging => new CPLLCSDKPairedSwitch(owner, device, debugging);
        }

        /// <summary>
        /// Shared by switch and outlet: coverType names the module, UI, title and both icons, so
        /// "Switch" gives the module "Paired.Switch".
        /// </summary>
        protected CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, DeviceUxCategory ux, string coverType) : base(owner, device.ID)
        {
            Device = device;
            relayDevice = device;
            Base = this;
            Entity = this;
            // Bound here, before relay is created further down, so disposeRelay must cope with
            // relay still being null.
            disposeWrapper = disposeRelay;
            _module = "Paired." + coverType;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = ux;
            Settings.ui = coverType;
            Settings.coverType = coverType;
            Settings.uiTitle = coverType;
            // A read-only relay is not flagged as a device, which keeps this flag in step with
            // isPlain.
            Settings.isDevice = !device.isReadOnly;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClose = true;
            Settings.hasOpen = true;
            // Close is labelled On and open is labelled Off, so the toggle closes the relay for
            // on.
            Settings.textClose = "On";
            Settings.textOpen = "Off";
            Settings.iconClose = coverType;
            Settings.iconOpen = coverType;
            Settings.promptPolling = device.hasPolling;
            relay = new CPLLCSDKDeviceRelay(Base, relayDevice);
            // isPlain reads only relayDevice, which is already set. The As Light attribute is
            // hooked in before establishAttributes runs, so only switchable relays get it.
            if (isPlain)
            {
                relay.addAttributes = () => io.addAsLight(false);
            }
            relay.establishAttributes(ApplyConfigurationItems);
            relay.establishProperties();
        }

        /// <summary>A relay the installer may show as a light: one that can be switched.</summary>
        public bool isPlain
        {
            get { return !relayDevice.isReadOnly; }
        }

        public override string ToString()
        {
            return UxCategory + " => " + relayDevice.Name;
        }

        public override void Link()
        {
            onConsole?.Invoke("CPLLCSDKPairedSwitch => " + relayDevice.Name + " : Link [" + isTesting + "]");
            _name = relayDevice.Name;
            try
            {
                relay.onConsole = toConsole;
                relay.onException = onException;
                relay.Link();
            }
            catch (System.Exception ex)
            {
                onException("Link", ex);
            }
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke("CPLLCSDKPairedSwitch => " + relayDevice.Name + " : ApplyConfigurationItems : [" + action + " - " + stepId + "]");
            // The command step returns null, so nothing is applied and no errors are reported.
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // The relay rebuilds its attributes, actions, events and initialization only when the
            // base apply left no errors. In the same case the As Light choice is handed on.
            if (eDict.Count == 0)
            {
                relay.RetrieveAttributes();
                relay.establishActions();
                relay.establishEvents();
                relay.handleInitialization();
                base.RaiseDefinitionChangedEvent();
                onEnd();
                if (isPlain)
                {
                    // This is the same call the light pairing makes with asLight. The platform
                    // therefore learns from either wrapper which way the relay should be shown.
                    GetOwner().SetRelayRemembered(relayDevice, io.getBool(CPLLCIO.cLight));
                }
            }
            // The platform helper filters errors during a resend, schedules the release of saved
            // values, and returns null when no errors are left.
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Update pushes state through the relay page, while onInitialize and onUpdate below
        /// refresh only its UI.
        /// </summary>
        public override void Update()
        {
            relay.update();
        }

        public override void onInitialize()
        {
            relay.updateUIInitialize();
        }

        public override void onUpdate()
        {
            relay.updateUI();
        }

        private void disposeRelay()
        {
            relay?.Dispose();
        }
    }

    /// <summary>
    /// An outlet runs the same relay logic under the Outlet category. Because it calls the
    /// protected constructor, its remake is set only by its own constructor, so a rebuild yields an
    /// outlet again.
    /// </summary>
    public class CPLLCSDKPairedOutlet : CPLLCSDKPairedSwitch
    {
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device, testing, DeviceUxCategory.Outlet, "Outlet")
        {
            remake = debugging => new CPLLCSDKPairedOutlet(owner, device, debugging);
        }
    }
}
