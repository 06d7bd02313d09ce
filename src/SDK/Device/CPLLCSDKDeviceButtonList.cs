/*
 * Builds, at construction, the button-list extension that derived classes reach through _list, and
 * keeps the owner and list-buttons device it was made for. The constructor stores owner and device
 * before calling newList, because newList reads the device's name and settings and passes the
 * owner on. An override of newList runs before the derived constructor's own body.
 */
using System;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    // An SDK device on a list-buttons device: its buttons form a list, made by newList
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected SDK.Extension.CPLLCSDKExtensionUIButtonList _list;

        ICPLLCOwner myOwner;
        SOLNOTECListButtonsDevice myDevice;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            myOwner = owner; myDevice = device;
            _list = newList(item, number);
        }

        public ICPLLCOwner GetOwner() { return myOwner; }

        public SOLNOTECListButtonsDevice GetDevice() { return myDevice; }

        /// <summary>
        /// Reads myDevice.Settings on every call, so a null device throws here, and already during
        /// construction through newList.
        /// </summary>
        public SOLNOTECDeviceSettings GetSettings() { return myDevice.Settings; }

        // A plain button list
        protected virtual SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(@"[{0}] CPLLCSDKDeviceButtonList newList(item: {1}, number: {2})", myDevice.Name, item, number));
            // The list takes the device settings' coverType, the owner, the item name and the
            // count, which defaults to 10.
            return new SDK.Extension.CPLLCSDKExtensionUIButtonList(myOwner, GetSettings().coverType, 100, item, number);
        }
    }
}
