/*
 * Puts an interlock UI list behind a button-list device: the base class gets the list from the
 * newList override, and the device reads its current selection and passes mode changes to it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{getOwner().Name}: new interlock list [{item}] with {number} buttons");

            return new CPLLCSDKExtensionUIListInterlock(getSystem(), getConfig().coverType, 100, item, number);
        }

        /// <summary>
        /// Gives an empty string when the list is not an interlock list or has no current value.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        public void setMode(string mode)
        {
            onConsole?.Invoke($"{getOwner().Name}: interlock with mode {mode}");

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
