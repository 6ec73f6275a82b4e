using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    // Calls back after the delay: once, or every delay with repeat; runNow makes the first call at once.
    public class SOLNOTECTimer : IDisposable
    {
        readonly Timer timer;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool runNow)
        {
            long delay = (long)(seconds * 1000);
            timer = new Timer(o => callback(), null, runNow ? 0 : delay, repeat ? delay : Timeout.Infinite);
        }

        public void Dispose() { timer.Dispose(); }
    }
}
