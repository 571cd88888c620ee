/*
 * Builds a paired sensor: the wrapper's fields, the category, and the state's texts and icons (the
 * kind's own where none are given; on is shown with the close text, off with the open text, as the
 * readings page shows them). With native chosen it is configured as a native sensor; otherwise the
 * readings page is built with its attributes and properties, and the caller's display texts and
 * extra attributes are handed on. When the installer switches native sensors, the platform
 * rebuilds it through remake.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedSensor
    {
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing, bool native, SOLNOTECSensorKind kind, string textOn, string textOff, string type, string iconOn, string iconOff, IEnumerable<KeyValuePair<string, string>> display, Action<CPLLCSDKPairedSensor> addAttributes) : base(owner, device.ID)
        {
            Device = device;
            setSensor(device);
            setKind(kind);
            Base = this;
            Entity = this;
            disposeWrapper = () => getReadings()?.Dispose();
            // Rebuilt as it was asked for, with the platform's native choice of the time.
            remake = debugging => new CPLLCSDKPairedSensor(owner, device, debugging, kind, textOn, textOff, type, iconOn, iconOff, display, addAttributes);
            _module = "Paired.Sensor";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.tempScale = owner.tempScale;
            getDefaultTexts(kind, out string defaultOn, out string defaultOff);
            Settings.isDevice = true;
            Settings.coverType = type ?? string.Empty;
            Settings.textClose = textOn ?? defaultOn;
            Settings.textOpen = textOff ?? defaultOff;
            Settings.iconClose = iconOn ?? string.Empty;
            Settings.iconOpen = iconOff ?? string.Empty;
            foreach (KeyValuePair<string, string> text in display ?? new KeyValuePair<string, string>[0])
            {
                setDisplay(text.Key, text.Value);
            }
            if (native)
            {
                configure();
                return;
            }
            Settings.promptPolling = device.hasPolling;
            setReadings(new CPLLCSDKDeviceSensorReadings(Base, device, kind));
            if (addAttributes != null)
            {
                getReadings().addAttributes = () => addAttributes(this);
            }
            getReadings().establishAttributes(ApplyConfigurationItems);
            getReadings().establishProperties();
        }
    }
}
