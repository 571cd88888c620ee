/*
 * Kinds of paired device a driver builds on this platform for its own devices: covers, fans,
 * lists of relays and power models. The platform rebuilds covers with the shades, fans with the
 * fans, and lists of relays and power-controller models with the power devices when the installer
 * switches their native option.
 */
namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPairedCover : CPLLCSDKPlatformExtension
    {
        protected CPLLCSDKPairedCover(CPLLCSDKPlatform owner, string id) : base(owner, id) { }
    }

    public abstract class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension
    {
        protected CPLLCSDKPairedFan(CPLLCSDKPlatform owner, string id) : base(owner, id) { }
    }

    public abstract class CPLLCSDKPairedListRelays : CPLLCSDKPlatformExtension
    {
        protected CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, string id) : base(owner, id) { }
    }

    public abstract class CPLLCSDKPairedModel : CPLLCSDKPlatformExtension
    {
        protected CPLLCSDKPairedModel(CPLLCSDKPlatform owner, string id) : base(owner, id) { }
    }
}
