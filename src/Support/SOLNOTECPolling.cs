using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    // Calls onTimedout every so many seconds on a thread of its own; a throw goes to onException and the polling goes on
    public class SOLNOTECPolling : IDisposable
    {
        public bool lowPriority = true;                 // below normal priority
        public Action onTimedout;
        public Action<string, Exception> onException;

        Thread myThread;
        ManualResetEvent myStop = new ManualResetEvent(false);

        public void Start(int seconds)
        {
            myThread = new Thread(() => poll(seconds * 1000)) { IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
            myThread.Start();
        }

        void poll(int milliseconds)
        {
            while (!myStop.WaitOne(milliseconds))
            {
                try { onTimedout?.Invoke(); }
                catch (Exception e) { onException?.Invoke("SOLNOTECPolling.onTimedout", e); }
            }
        }

        // Waits out a call in progress, unless disposed from within one, so none comes after
        public void Dispose()
        {
            myStop.Set();
            if (myThread != null && myThread != Thread.CurrentThread) myThread.Join();
        }
    }
}
