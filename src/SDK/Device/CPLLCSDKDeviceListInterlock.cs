/*
 * Swaps the base button list's backing list for an interlock variant, then reads its selection and
 * changes its mode by casting the shared _list field.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKTouchpanelBase new_list_interlock -> [{0} / {1} / {2}]", GetDevice().Name, item, number));
            // The cover type is read from the device settings on each call.
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(GetOwner(), GetSettings().coverType, 100, item, number);
        }


        public string Current
        {
            get
            {
                // Returns an empty string, never null, when _list is missing or not an interlock
                // list.
                return (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// Always logs, but changes nothing if _list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKTouchpanelBase setMode -> [" + GetDevice().Name + " / " + mode);
            (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
