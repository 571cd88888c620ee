/*
 * The owner of a device entity: an extension of the driver with its own controller id, settings,
 * properties, events and actions, and its own configuration. A device entity opens the
 * extension's configuration with beginExtension, adds its items to io, and closes it with
 * endExtension and the callback that takes the installer's values; the host then applies values
 * through ConfigurationController. Polling runs the device's pollingUpdate on the configured
 * interval. Property changes and events go to the host through the entity it derives from.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionBase : ReflectedAttributeDriverEntity, ICPLLCOwner
    {
        private readonly DriverControllerCreationArgs creationArgs;
        private readonly DriverImplementationResources resources;
        // the values of the extension's configuration items, by item id
        private readonly Dictionary<string, ICPLLCAttribute> attributes = new Dictionary<string, ICPLLCAttribute>();
        private SOLNOTECPolling polling;

        protected string _module = "Extension";
        protected string _name;

        /// <summary>The configuration errors of the current apply, by item id.</summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string id) : base(id)
        {
            creationArgs = args;
            this.resources = resources;
            _name = id;
            Base = this;
        }

        public CPLLCSDKDeviceSettings Settings { get; } = new CPLLCSDKDeviceSettings();
        public SOLNOTECBaseDevice Device { get; set; }
        public CPLLCSDKExtensionBase Base { get; set; }

        public bool isTesting { get; set; }
        public bool isLicensed { get; set; }
        public bool isEnabled { get; set; }
        public bool initializing { get; protected set; }
        public bool isInitialized { get; set; }
        public bool isDisposing { get; private set; }
        public bool _hasError;

        public Action<string> onConsole { get; set; }
        /// <summary>The console handed to the parts the extension links, whatever its testing state.</summary>
        public Action<string> toConsole { get { return onConsole; } }

        /// <summary>The entity the host sees of this extension; a wrapper sets itself.</summary>
        public ReflectedAttributeDriverEntity Entity { get; set; }

        public virtual void onException(string area, Exception ex)
        {
            onConsole?.Invoke(_module + " " + area + ": " + ex);
        }

        public IDictionary<string, SOLNOTECPropertyBase> Properties { get; } = new Dictionary<string, SOLNOTECPropertyBase>();
        public IDictionary<string, SOLNOTECEvent> Events { get; } = new Dictionary<string, SOLNOTECEvent>();
        public IDictionary<string, SOLNOTECAction> Actions { get; } = new Dictionary<string, SOLNOTECAction>();

        public CPLLCIO io { get; private set; }
        public DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Opens the extension's configuration: io is made on the first call, and a step is
        /// opened when asked, or when none is open yet, so every item has a step to go in. The
        /// polling items follow when asked.
        /// </summary>
        public void beginExtension(bool newStep = false, bool withPolling = false)
        {
            if (io == null)
            {
                io = new CPLLCIO(attributes, DataDrivenConfigurationControllerArgs.FromResources(creationArgs, resources, ControllerId));
                io.onConsole = msg => { if (isTesting) onConsole?.Invoke(msg); };
                io.onException = onException;
            }
            int steps = io.Args.Definition.Steps.Count;
            if (newStep || steps == 0)
            {
                io.addStep(steps == 0 ? ControllerId : ControllerId + "-" + (steps + 1));
            }
            if (withPolling) pollingExtension();
        }

        /// <summary>Closes the configuration: the host applies values through a controller that calls func.</summary>
        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            ConfigurationController = new DelegateDataDrivenConfigurationController(io.Args, func);
            io.ConfigurationController = ConfigurationController;
        }

        public void pollingExtension()
        {
            if (Device != null) io.addPolling(Device, Device.hasPolling);
        }

        /// <summary>The scope the extension's polling belongs to.</summary>
        public virtual object pollingScope { get { return this; } }

        /// <summary>Polls the device every configured interval, when it polls at all.</summary>
        public void startPolling()
        {
            stopPolling();
            var device = Device;
            if (device == null || !device.hasPolling) return;
            int seconds = io != null ? io.getPollingSeconds() : device.pollingSeconds;
            if (seconds <= 0) return;
            var next = new SOLNOTECPolling { scope = pollingScope, onException = onException, onTimedout = device.pollingUpdate };
            polling = next;
            next.Start(seconds);
        }

        public void stopPolling()
        {
            Interlocked.Exchange(ref polling, null)?.Dispose();
        }

        /// <summary>The page properties every device entity writes.</summary>
        public void establishPropertiesUI()
        {
            foreach (var key in new[] { CPLLCSDKDeviceCore.stUIBody, "UIDisplay", CPLLCSDKDeviceCore.stDeviceStatusMessages,
                CPLLCSDKDeviceButtonList.PROPERTY_UI_ICON, CPLLCSDKDeviceButtonList.PROPERTY_UI_LABEL, CPLLCSDKDeviceButtonList.PROPERTY_UI_TITLE,
                CPLLCSDKDeviceButtonList.PROPERTY_UI_PANEL, CPLLCSDKDeviceButtonList.PROPERTY_UI_VISIBILITY })
            {
                establishText(key);
            }
        }

        /// <summary>The caption and status properties every device entity writes.</summary>
        public void establishPropertiesMain()
        {
            foreach (var key in new[] { "CapType", "CapDisplay", "CapSplitDisplay", "CoverType",
                CPLLCSDKDeviceSensorCore.pIconName, CPLLCSDKDeviceSensorCore.pName, CPLLCSDKDeviceSensorCore.pStatus, CPLLCSDKDeviceSensorCore.pStatusFriendly })
            {
                establishText(key);
            }
        }

        private void establishText(string key)
        {
            if (!(Properties.TryGetValue(key, out var found) && found is SOLNOTECProperty<string>))
            {
                Properties[key] = new SOLNOTECProperty<string>(this, key) { Value = string.Empty };
            }
        }

        /// <summary>Withdraws the page properties, for an extension the host shows natively.</summary>
        public void removePropertiesUI()
        {
            foreach (var key in new[] { CPLLCSDKDeviceCore.stUIBody, "UIDisplay", CPLLCSDKDeviceCore.stDeviceStatusMessages,
                CPLLCSDKDeviceButtonList.PROPERTY_UI_ICON, CPLLCSDKDeviceButtonList.PROPERTY_UI_LABEL, CPLLCSDKDeviceButtonList.PROPERTY_UI_TITLE,
                CPLLCSDKDeviceButtonList.PROPERTY_UI_PANEL, CPLLCSDKDeviceButtonList.PROPERTY_UI_VISIBILITY })
            {
                Properties.Remove(key);
            }
        }

        /// <summary>Publishes the current value of every property again, in one batch.</summary>
        public void resendProperties()
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                foreach (var property in new List<SOLNOTECPropertyBase>(Properties.Values))
                {
                    publishProperty(property.Key, SOLNOTECEntityConvert.toValue(property.Current, null));
                }
            }
        }

        /// <summary>Tells the host again that the extension is there: its licensed state, when it shows one.</summary>
        public void resendOnline()
        {
            if (Properties.TryGetValue(CPLLCSDKDeviceSensorCore.pLicensed, out var licensed))
            {
                publishProperty(licensed.Key, SOLNOTECEntityConvert.toValue(licensed.Current, null));
            }
        }

        /// <summary>Ends a configuration pass: the host gets the whole surface the pass built.</summary>
        public void onEnd()
        {
            resendProperties();
        }

        /// <summary>Called when the device's state changed; a wrapper refreshes its backend.</summary>
        public virtual void onUpdate() { }

        /// <summary>Called when the extension's UI is to be built from scratch; a wrapper initialises its backend.</summary>
        public virtual void onInitialize() { }

        /// <summary>The licence was lost: the surface refreshes, and the backends refuse while unlicensed.</summary>
        public virtual void onLicenseExpired()
        {
            onUpdate();
        }

        /// <summary>The licence holds: the surface refreshes with the device's state.</summary>
        public virtual void onIsLicensed()
        {
            onUpdate();
        }

        internal void publishProperty(string key, DriverEntityValue? value)
        {
            NotifyPropertyChanged(key, value);
        }

        internal void raiseEvent(string key)
        {
            RaiseEntityEvent(key);
        }

        /// <summary>Takes the installer's values into the extension's configuration.</summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            initializing = true;
            try
            {
                io?.Update(values);
            }
            catch (Exception ex)
            {
                onException("ApplyConfigurationItems", ex);
            }
            finally
            {
                initializing = false;
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>No errors give null; otherwise the errors of this apply.</summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(new Dictionary<string, string>(eDict), _name);
        }

        public override void Dispose()
        {
            isDisposing = true;
            stopPolling();
            base.Dispose();
        }
    }
}
