namespace SOLNOTEC.SDK
{
    // What an SDK list is built for: its name, the system it runs on and its settings.
    public interface ICPLLCOwner
    {
        string Name { get; }
        object system { get; }
        CPLLCSDKConfig config { get; }
    }

    public class CPLLCSDKConfig
    {
        public string coverType = string.Empty;
    }
}
