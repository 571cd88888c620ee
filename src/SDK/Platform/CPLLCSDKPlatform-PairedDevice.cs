using System;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		/// <summary>
		/// Returns the paired extension for the device's ID, or null for a null device or an ID
		/// that is not paired.
		/// </summary>
		protected SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension pairedDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(pairedDevice)} for {device?.ID}");
			if (device == null) return null;
			SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired;
			lock (this.extensionsLock)
			{
				this.GetExtensions().TryGetValue(device.ID, out paired);
			}
			return paired;
		}

		/// <summary>
		/// Does nothing but log by default; subclasses override it to carry state from the old
		/// extension to the fresh one.
		/// </summary>
		protected virtual void onPairedAgain(
			SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	old
		,	SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	fresh
		,	SOLNOTEC.BaseClass.SOLNOTECBaseDevice						device)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(onPairedAgain)} called for {device?.ID}");
		}

		/// <summary>
		/// Wraps the override so that a throwing onPairedAgain is logged, and ReplaceRelay or
		/// ReplaceAll still go on to dispose the old extension and pair the new one.
		/// </summary>
		private void NotifyPairedAgain(
			SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	old
		,	SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	fresh
		,	SOLNOTEC.BaseClass.SOLNOTECBaseDevice						device)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(NotifyPairedAgain)} for {device?.ID}");
			try
			{
				this.onPairedAgain(old, fresh, device);
			}
			catch (Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(onPairedAgain)} called for {device?.ID}", e);
			}
		}
	}
}
