/*
 * Builds a paired security device: the wrapper's fields, then the native model when native is
 * chosen and a model factory is given that makes one, else the page the page factory makes, with
 * its configuration. When the installer switches native security, the platform rebuilds it through
 * remake.
 */
using System;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedSecurity
    {
        public CPLLCSDKPairedSecurity(CPLLCSDKPlatform owner, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, Func<ICPLLCOwner, ICPLLCDeviceModel> native, Func<ICPLLCOwner, ICPLLCDevicePage> page, bool testing, bool useNative) : base(owner, device.ID)
        {
            Device = device;
            setDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = () => { (getModel() as IDisposable)?.Dispose(); (getPage() as IDisposable)?.Dispose(); };
            // Rebuilt with the platform's native choice of the time.
            remake = debugging => new CPLLCSDKPairedSecurity(owner, device, native, page, debugging);
            _module = "Paired.Security";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.SecuritySystem;
            if (useNative && native != null)
            {
                configure(native);
                if (isNative) return;
            }
            Settings.isDevice = true;
            Settings.coverType = "Security System";
            Settings.promptPolling = device.hasPolling;
            setPage(page(this));
            getPage().establishAttributes(ApplyConfigurationItems);
            getPage().establishProperties();
        }
    }
}
