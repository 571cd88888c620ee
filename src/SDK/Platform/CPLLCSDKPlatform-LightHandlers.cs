/*
 * The light pairing's handlers: a light whose configuration turns "As Light" off is handed back to
 * the platform as its relay, and a newly linked light shows its relay's state at once.
 */
namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform
	{
		private sealed partial class LightPairingContext
		{
			public void OnApplied(CPLLCSDKPairedLight pairedLight)
			{
				this.platform.SetRelayRemembered(this.light.Relay, pairedLight.asLight);
			}
		}

		private sealed partial class DelegateCache
		{
			public void OnLightCreated(CPLLCSDKPairedLight pairedLight)
			{
				pairedLight.Update();
			}
		}
	}
}
