/*
 * The HVAC overview a platform may add: one entity listing the platform's HVAC devices, up to a
 * number of lines, each as its name (the name the platform gave it, else its own) and whether it
 * is available. Adding, renaming or updating a device refreshes the list; nothing changes while
 * unlicensed.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Lists HVAC devices and their availability on one "HVAC" text list. addDevice and setName
    /// change shared state under listLock, and every change, including update, calls onUpdate.
    /// onUpdate builds the lines under the lock, publishes them outside it, and does nothing while
    /// unlicensed. The constructor runs one configuration step and establishes the list's
    /// properties. Link links the list and then fills it for the first time.
    /// </summary>
    public class CPLLCSDKPairedHVACOverview : CPLLCSDKPlatformExtension
    {
        private readonly object listLock = new object();
        private readonly List<CPLLCHVACDevice> devices = new List<CPLLCHVACDevice>();
        /// <summary>
        /// Display names keyed by device ID. A name may be stored for a device that has not been
        /// added yet and is used once it is added.
        /// </summary>
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        private readonly int lines;
        private readonly CPLLCSDKExtensionUITextList list;

        public CPLLCSDKPairedHVACOverview(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, int lines, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            Base = this;
            Entity = this;
            this.lines = lines;
            _module = "Paired.HVACOverview";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Hvac;
            // The list name "HVAC" gives keys "HVAC0" upward. The list has order 10, shows its
            // title and has no frame.
            list = new CPLLCSDKExtensionUITextList(this, "HVAC", 10, lines, true, false);
            disposeWrapper = list.Dispose;
            beginExtension();
            endExtension(ApplyConfigurationItems);
            list.establishProperties();
        }

        public override void Link()
        {
            _name = Device.Name;
            list.onConsole = toConsole;
            list.onException = onException;
            list.Link(isTesting);
            onUpdate();
        }

        public void addDevice(CPLLCHVACDevice device)
        {
            lock (listLock)
            {
                // A null device or one whose ID is already listed is ignored, with no refresh.
                if (device == null || devices.Any(d => d.ID == device.ID)) return;
                devices.Add(device);
            }
            onUpdate();
        }

        public void setName(SOLNOTECBaseDevice device, string name)
        {
            if (device == null) return;
            lock (listLock)
            {
                // A null name is stored as empty, and an empty name falls back to the device's own
                // name.
                names[device.ID] = name ?? string.Empty;
            }
            onUpdate();
        }

        public void update(SOLNOTECBaseDevice device)
        {
            // The device argument is not used; the whole list is rebuilt.
            onUpdate();
        }

        public override void onUpdate()
        {
            if (!isLicensed) return;
            List<string> text;
            lock (listLock)
            {
                text = devices.Take(lines).Select(d =>
                {
                    string name = names.TryGetValue(d.ID, out var given) && given != string.Empty ? given : d.Name;
                    return name + ": " + (d.isAvailable ? "Available" : "Unavailable");
                }).ToList();
            }
            // Publishing happens outside listLock, so the lock is held only while the text is
            // built.
            list.setLines(text);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, DriverEntityValue?> values)
        {
            if (stepId == "command")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // As in the other platform wrappers, the definition change and refresh happen only
            // when eDict is empty after the base apply.
            if (eDict.Count == 0)
            {
                base.RaiseDefinitionChangedEvent();
                onUpdate();
            }
            return handleApplyConfigurationItemsReturn();
        }
    }
}
