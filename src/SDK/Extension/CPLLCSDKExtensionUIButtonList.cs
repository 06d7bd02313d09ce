namespace SOLNOTEC.SDK.Extension
{
    // A list of number buttons, each showing one item
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner myOwner;
        protected readonly string myCoverType, myItem;
        protected readonly int myJoin, myNumber;

        // join: the first button's join number
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int join, string item, int number)
        {
            myOwner = owner; myCoverType = coverType; myJoin = join; myItem = item; myNumber = number;
        }
    }
}
