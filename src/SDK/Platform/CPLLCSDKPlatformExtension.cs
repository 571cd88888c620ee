/*
 * Base class for a device that a platform adds to the driver. It borrows the owning platform's
 * controller arguments and resources, and it sends all console text and exceptions out through its
 * own events. It marks itself licensed and enabled as soon as it is created. The owner stored in
 * the constructor is also the polling scope, so polling runs against the platform object rather
 * than this device. Applying configuration raises a flag that stays set, and Dispose runs only
 * once: it stops polling and calls the optional disposeWrapper before the base cleanup.
 */
using System;
using System.Collections.Generic;

using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Definitions;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A device added to a CrestronPlatform Driver or Extension.
    /// </summary>
    public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension
    {
        /// <summary>
        /// The platform to which this device belongs.
        /// </summary>
        private CPLLCSDKPlatform _platform;
        internal CPLLCSDKPlatform GetOwner()
        {
            return this._platform;
        }
        /// <summary>
        /// The constructor calls this first, and pollingScope returns the stored value.
        /// </summary>
        internal void SetOwner(CPLLCSDKPlatform owner)
        {
            this._platform = owner;
        }

        public DeviceUxCategory UxCategory { get; set; }

        /// <summary>
        /// This is false until ApplyConfigurationItems runs. Nothing shown sets it back, so it
        /// stays true unless someone calls SetApplied(false).
        /// </summary>
        private bool _hasApplied;
        public bool hasApplied { get { return this._hasApplied; } }
        internal void SetApplied(bool applied) { this._hasApplied = applied; }

        protected internal Func<bool, IPlatformExtension> remake;
        /// <summary>
        /// Optional extra cleanup. Dispose calls it once, after polling has stopped.
        /// </summary>
        protected Action disposeWrapper;
        /// <summary>
        /// This is 0 until the first Dispose call swaps in 1, and every later call sees 1.
        /// </summary>
        private int _disposeCounter;

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(owner.GetControllerArgs(), owner.GetResources(), id) {
            try {
                this.SetOwner(owner);
                // The base console now points at toExtensionConsole, so all output from this
                // device reaches onExtensionConsole subscribers.
                this.onConsole = this.toExtensionConsole;
                Settings.isExtension = false;
                this.isLicensed = true;
                this.isEnabled = true;
            } catch(Exception ex) {
                this.onException("CPLLCSDKPlatformExtension()", ex);
            }
        }

        /// <summary>
        /// A console to use for all output.
        /// </summary>
        public event sendString onExtensionConsole;

        public event sendException onExtensionException;
        /// <summary>
        /// Every exception caught in this class goes here and is forwarded to onExtensionException.
        /// If no one subscribes, the exception is dropped.
        /// </summary>
        public override void onException(string area, Exception ex)
        {
            this.onExtensionException?.Invoke(area, ex);
        }

        /// <summary>
        /// Emergency dispose method, because every device must implement it.
        /// This assumes the caller has already completeed most of the cleanup procedure.
        /// </summary>
        public override void Dispose() {
            this.onConsole?.Invoke("CPLLCSDKPlatformDevice.Dispose() entered: " + ControllerId);
            // Exchange is atomic, so when calls overlap only the one that reads 0 goes on to clean
            // up.
            if(System.Threading.Interlocked.Exchange(ref this._disposeCounter, 0x01) != 0) { return; }//ensure this happens only once

            try {
                // Polling stops first, then the wrapper runs. If either throws, the exception is
                // reported and base.Dispose still runs.
                this.stopPolling();
                this.disposeWrapper?.Invoke();
            } catch(Exception ex) {
                this.onException("CPLLCSDKPlatformDevice.Dispose()", ex);
            }

            base.Dispose();
        }

        /// <summary>
        /// This corresponds to SIMPL# Pro's strange "Update" method.
        /// That method name just didn't make sense.  It's being called OnUpdate here.
        /// </summary>
        public virtual void Update() {
            // This only forwards to the base onUpdate, so derived classes can override either one.
            this.onUpdate();
        }

        public virtual void Link() { }

        /// <param name="user">Username</param>
        public virtual void Trigger(string user) { }

        public virtual void updateDevice(BaseClass.SOLNOTECBaseDevice device) { }

        /// <summary>
        /// This sets the device's own flag and the shared Settings flag, so the change reaches
        /// beyond this device.
        /// </summary>
        public virtual void onDebuggingStateChange(bool state) {
            this.isTesting = state;
            Settings.isTesting = state;
        }
        /// <summary>
        /// Losing the platform connection only stops polling; the device is not disposed.
        /// </summary>
        public virtual void onPlatformDisconnect() {
            this.stopPolling();
        }

        /// <summary>
        /// The control system reference which will be used for socket/server polling.
        /// </summary>
        public override object pollingScope { get { return this.GetOwner(); } }

        /// <summary>
        /// If the settings are ever changed, store the state so future extension settings will be treated as updates rather than new settings.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            // The flag is set before the base call, so it is true even when the base returns
            // errors or throws.
            this.SetApplied(true);
            return base.ApplyConfigurationItems(action, stepId, values);
        }

        public void onLicenseStateChanged(bool state) {
            this.onConsole?.Invoke("CPLLCSDKPlatformExtension.onLicenseStateChanged(" + state + ")");
            this.isLicensed = state;
            // Each call runs exactly one of the two hooks even if the state did not change, so
            // repeated true calls run onIsLicensed again.
            if (!this.isLicensed) {
                this.onLicenseExpired();
            } else {
                this.onIsLicensed();
            }
        }

        /// <summary>
        /// Used internally to send a string to the extension console listeners.
        /// </summary>
        /// <param name="txt"></param>
        private void toExtensionConsole(string txt)
        {
            this.onExtensionConsole?.Invoke(txt);
        }
    }
}
