using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    // Calls onTimedout every interval until Dispose. After a failed round the next wait doubles, up to ten
    // intervals; a successful round brings it back to the interval.
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        readonly object sync = new object();
        Timer timer;
        int interval;
        int wait;
        bool disposed;

        public void Start(int seconds)
        {
            lock (sync)
            {
                if (disposed) return;
                interval = wait = seconds;
                timer?.Dispose();
                timer = new Timer(o => round(), null, wait * 1000L, Timeout.Infinite);
            }
        }

        void round()
        {
            onTimedout?.Invoke();
            lock (sync) { if (!disposed) timer.Change(wait * 1000L, Timeout.Infinite); }
        }

        public void Succeeded() { lock (sync) { wait = interval; } }

        public void Failed() { lock (sync) { wait = Math.Min(wait * 2, interval * 10); } }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                timer?.Dispose();
            }
        }
    }
}
