using System;
using System.Threading;

namespace CrossPlatformRuntime
{
    /// <summary>
    /// Runs callbacks after a delay or at an interval, on the thread pool. Disposing the returned
    /// object cancels the callback.
    /// </summary>
    public class TimeoutHeap
    {
        public IDisposable SetTimeout(TimeSpan delay, Action callback)
        {
            return new Timer(_ => callback(), null, delay, Timeout.InfiniteTimeSpan);
        }

        public IDisposable SetInterval(TimeSpan interval, Action callback)
        {
            return new Timer(_ => callback(), null, interval, interval);
        }
    }
}
