namespace SOLNOTEC.SDK.Extension
{
    // A button list with one current item at a time
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public string Current { get; private set; } = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number) : base(owner, coverType, join, item, number)
        {
        }

        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
