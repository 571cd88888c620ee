/*
 * Tears the platform down in order. It detaches serial input, stops the timers, releases held
 * settings, and disposes licensing and debugging. StopLinking(true) then sets closing, so pairing
 * in progress disposes its extension instead of registering it, and only after that are the paired
 * extensions disposed from a snapshot.
 */
using System.Linq;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		public override void	Dispose()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(Dispose)}");
			if (this.Transport != null)
			{
				this.Transport.DataReceived -= this.serialReceived;
			}
			this.onlineTimer?.Dispose();
			this.StopSaving();
			lock (this.GetRememberedRelays())
			{
				this.relayTimer?.Dispose();
			}
			this.GetLicense()?.Dispose();
			this.GetDebugSwitch()?.Dispose();
			this.StopLinking(true);
			System.Collections.Generic.List<SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> paired;
			lock (this.extensionsLock)
			{
				paired = this.GetExtensions().Values.ToList();
			}
			foreach (var extension in paired)
			{
				this.DisposeExtension(extension);
			}
			SOLNOTEC.Support.SOLNOTECPolling.release(this);
			base.Dispose();
		}
	}
}
