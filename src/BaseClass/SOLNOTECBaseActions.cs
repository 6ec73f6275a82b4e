using System;

namespace SOLNOTEC.BaseClass
{
    // Base of a cloud integration: it hands its devices to the host through onAdd and onUpdate.
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action<SOLNOTECApplianceDevice> onAdd;
        public Action<SOLNOTECApplianceDevice> onUpdate;

        public bool isLinked { get; protected set; }
        public bool isOnline { get; protected set; }
        public int pollingSeconds { get; set; } = 300;

        public virtual void Dispose()
        {
            isLinked = false;
            isOnline = false;
        }
    }
}
