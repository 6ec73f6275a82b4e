/*
 * Adds one current mode to a button list; Current and setMode share a lock, so each read sees the
 * last mode set, starting from the empty string.
 */
namespace SOLNOTEC.SDK.Extension
{
    // A button list that keeps one mode current at a time.
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        readonly object sync = new object();
        string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(object system, string coverType, int firstJoin, string item, int number)
            : base(system, coverType, firstJoin, item, number)
        {
        }

        public string Current { get { lock (sync) { return current; } } }

        public void setMode(string mode) { lock (sync) { current = mode; } }
    }
}
