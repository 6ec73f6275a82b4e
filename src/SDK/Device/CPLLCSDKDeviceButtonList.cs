using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    // A device's list of buttons. The list is made through newList as this is built, so a derived list
    // decides which kind of list it is.
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        protected readonly SOLNOTECListButtonsDevice device;
        readonly ICPLLCOwner owner;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getSystem(), getConfig().coverType, 0, item, number);
        }

        public ICPLLCOwner getOwner() { return owner; }

        public object getSystem() { return owner.system; }

        public CPLLCSDKConfig getConfig() { return owner.config; }
    }
}
