/*
 * Makes the button-list device use an interlock list, and forwards the current value and mode
 * changes to that list.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {}

        /// <summary>
        /// Logs the device name, item and count before building the list.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(ITEM_LIST, getDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(getOwner(), getSettings().coverType, 100, item, number);
        }

        /// <summary>
        /// Empty string when the list is missing or isn't an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// The mode is logged even when no interlock list receives it.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(DEVICE + getDevice().Name + SET_MODE + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
