namespace SOLNOTEC.SDK.Extension
{
    // A list of number buttons for item, shown on the system's user interface.
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly object system;
        protected readonly string coverType;
        protected readonly int firstJoin;
        protected readonly string item;
        protected readonly int number;

        public CPLLCSDKExtensionUIButtonList(object system, string coverType, int firstJoin, string item, int number)
        {
            this.system = system;
            this.coverType = coverType;
            this.firstJoin = firstJoin;
            this.item = item;
            this.number = number;
        }
    }
}
