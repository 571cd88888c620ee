/*
 * What the backends of the paired devices share. A backend presents one device through its owner:
 * the device's state as the entity's properties, its commands as the entity's actions. It opens
 * the owner's configuration with its items and closes it with the wrapper's apply callback; it
 * links by building its actions and showing the state; handleInitialization starts the owner's
 * polling. As the other backends do, it shows "licensed" as licensed and available, changes no
 * property while unlicensed, and runs a command only while licensed, enabled and available (the
 * action itself refuses while unlicensed or disabled).
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDeviceBackend : IDisposable
    {
        private Action<string> mOnConsole;
        /// <summary>Quiet unless the owner is testing, as the other backends.</summary>
        public Action<string> onConsole { get => owner?.isTesting ?? true ? mOnConsole : null; set => mOnConsole = value; }
        public Action<string, Exception> onException;
        /// <summary>Hook for extra configuration items, run before the configuration is closed.</summary>
        public Action addAttributes;

        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECBaseDevice device;
        protected CPLLCSDKDeviceSettings Settings { get { return owner.Settings; } }

        protected CPLLCSDKDeviceBackend(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        public void setOutput(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
        }

        protected void log(string text)
        {
            onConsole?.Invoke(GetType().Name + ": " + device?.Name + ": " + text);
        }

        protected void report(string area, Exception ex)
        {
            onException?.Invoke(GetType().Name + ": " + device?.Name + ": " + area, ex);
        }

        /// <summary>The owner's configuration with this backend's items; the host applies it through func.</summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                log("Attributes");
                owner.beginExtension();
                addItems();
                if (Settings.promptPolling)
                {
                    owner.pollingExtension();
                }
                addAttributes?.Invoke();
                owner.endExtension(func);
            }
            catch (Exception e)
            {
                report("Attributes", e);
            }
        }

        /// <summary>The backend's own configuration items.</summary>
        protected virtual void addItems() { }

        /// <summary>The licensed property, then the device's state while licensed.</summary>
        public virtual void establishProperties()
        {
            establish(CPLLCSDKDeviceSensorCore.pLicensed, owner.isLicensed && device.isAvailable);
            if (owner.isLicensed)
            {
                showState();
            }
        }

        /// <summary>The device's commands as the entity's actions.</summary>
        public virtual void establishActions() { }

        public virtual void Link()
        {
            try
            {
                log("Link");
                establishProperties();
                establishActions();
                licenseStateChanged(owner.isLicensed);
            }
            catch (Exception e)
            {
                report("Link", e);
            }
        }

        /// <summary>Shows the licence (licensed and available); a licence that holds shows the state again.</summary>
        public void licenseStateChanged(bool state)
        {
            log("isLicensed " + state);
            set(CPLLCSDKDeviceSensorCore.pLicensed, state && device.isAvailable);
            if (state)
            {
                Update();
            }
        }

        public void handleInitialization()
        {
            try
            {
                owner.startPolling();
            }
            catch (Exception e)
            {
                report("HandleInitialization", e);
            }
        }

        /// <summary>Shows the device's state, in one batch; nothing changes while unlicensed.</summary>
        public void Update()
        {
            try
            {
                set(CPLLCSDKDeviceSensorCore.pLicensed, owner.isLicensed && device.isAvailable);
                if (!owner.isLicensed) { return; }
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    showState();
                }
            }
            catch (Exception e)
            {
                report("Update", e);
            }
        }

        /// <summary>Writes the device's state into the entity's properties.</summary>
        protected abstract void showState();

        public virtual void Dispose()
        {
            owner.stopPolling();
        }

        /// <summary>Makes the owner's property when it is missing, with the given value.</summary>
        protected void establish<T>(string key, T value)
        {
            if (!(owner.Properties.TryGetValue(key, out var found) && found is SOLNOTECProperty<T>))
            {
                owner.Properties[key] = new SOLNOTECProperty<T>(owner, key) { Value = value };
            }
        }

        /// <summary>Sets the owner's property, making it when it is missing.</summary>
        protected void set<T>(string key, T value)
        {
            if (owner.Properties.TryGetValue(key, out var found) && found is SOLNOTECProperty<T> property)
            {
                property.Value = value;
                return;
            }
            establish(key, value);
        }

        /// <summary>An action that runs the command while the device is available.</summary>
        protected void command(string key, Action run)
        {
            SOLNOTECAction.UI(owner, key).onExecuted = (args, data) => perform(key, run);
        }

        /// <summary>An action whose integer parameter the command takes.</summary>
        protected void command(string key, string parameter, Action<long> run)
        {
            SOLNOTECAction.WithParameter(owner, key, parameter).onExecuted = (args, data) =>
            {
                if (data != null && data.TryGetValue(parameter, out var value) && value.TryGetValue(out long level))
                {
                    perform(key, () => run(level));
                }
            };
        }

        /// <summary>An action whose number parameter the command takes.</summary>
        protected void command(string key, string parameter, Action<double> run)
        {
            SOLNOTECAction.WithParameter(owner, key, parameter).onExecuted = (args, data) =>
            {
                if (data != null && data.TryGetValue(parameter, out var value) && value.TryGetValue(out double number))
                {
                    perform(key, () => run(number));
                }
            };
        }

        protected static double percent(long value)
        {
            return Math.Max(0, Math.Min(100, value)) / 100d;
        }

        private void perform(string key, Action run)
        {
            log("Action " + key + ": isAvailable " + device.isAvailable);
            if (!device.isAvailable) { return; }
            try
            {
                run();
            }
            catch (Exception e)
            {
                report("Action " + key, e);
            }
        }
    }
}
