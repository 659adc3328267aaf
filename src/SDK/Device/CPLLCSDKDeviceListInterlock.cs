/*
 * Makes a button-list device whose list is an interlock list, and passes the current value and
 * mode changes on to that list through the inherited _list.
 */
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Logs a console line before building the list, if a console handler is attached.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"newList for SubZeroInterlock needed: {getDevice().Name},  {item}, {number}");

            return new CPLLCSDKExtensionUIListInterlock(getOwner(), getConfig().coverType, 100, item, number);
        }

        /// <summary>
        /// Gives an empty string when _list is null or is not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Does nothing when _list is not an interlock list, though the console message is still
        /// logged.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"setMode for SubZeroInterlock used: {getDevice().Name}, {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
