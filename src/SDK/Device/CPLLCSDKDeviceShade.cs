/*
 * Presents a cover that the host shows natively as a shade: the tri-state presentation without the
 * page. Its position is shown and offered only where the wrapper asks for it and the cover has
 * one.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceShade : CPLLCSDKDeviceTriState, ICPLLCDeviceModel
    {
        private bool positionWanted;

        public CPLLCSDKDeviceShade(ICPLLCOwner owner, SOLNOTECCoverDevice device) : base(owner, device)
        {
        }

        public new bool hasPosition
        {
            get { return positionWanted; }
            set { positionWanted = value; base.hasPosition = value && shade.hasPosition; }
        }

        protected override bool isPage { get { return false; } }
    }
}
