/*
 * Builds its button list as an interlock list and exposes that list's current value and mode
 * setting, logging each call through the console callback when one is set.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(@"[{0}] CPLLCSDKDeviceListInterlock newList(item: {1}, number: {2})", this.GetDevice().Name, item, number));
            // The settings' cover type and the fixed value 100 are passed unchanged, together with
            // item and number.
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(this.GetOwner(), this.GetSettings().coverType, 100, item, number);
        }
        public string Current
        {
            get
            {
                // Returns an empty string when _list is null, is not an interlock list, or has a
                // null Current.
                return (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }
        public void setMode(string mode)
        {
            onConsole?.Invoke(@"[" + this.GetDevice().Name + @"] CPLLCSDKDeviceListInterlock setMode: " + mode);
            (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
