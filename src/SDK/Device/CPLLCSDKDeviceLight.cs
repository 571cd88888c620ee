/*
 * Presents a relay as an on/off light: whether it is on, and on, off and toggle as actions that go
 * to the relay. The light has no page of its own, so the settings are told there is no UI. Nothing
 * changes while unlicensed.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceLight : CPLLCSDKDeviceBackend, ICPLLCDeviceModel
    {
        public const string pOn = "LightIsOn";
        public const string aOn = "light.on";
        public const string aOff = "light.off";
        public const string aToggle = "light.toggle";

        private readonly SOLNOTECRelayAsLight light;

        public CPLLCSDKDeviceLight(ICPLLCOwner owner, SOLNOTECRelayAsLight device) : base(owner, device)
        {
            light = device;
            owner.Settings.hasUi = false;
        }

        /// <summary>Whether a key of the owner's properties or actions is one this light adds.</summary>
        public static bool isLightKey(string key)
        {
            return key != null && (key == pOn || key.StartsWith("light.", System.StringComparison.Ordinal));
        }

        public override void establishActions()
        {
            command(aOn, light.setOn);
            command(aOff, light.setOff);
            command(aToggle, () => { if (light.isOn) light.setOff(); else light.setOn(); });
        }

        protected override void showState()
        {
            set(pOn, light.isOn);
        }
    }
}
