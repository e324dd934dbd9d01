using System;
using System.Collections.Generic;
using System.Threading;

namespace CrossPlatformRuntime
{
    /// <summary>
    /// Runs callbacks after a delay or at an interval, on the thread pool. It holds every pending
    /// callback, so that none is lost to the garbage collector; disposing the returned object
    /// cancels it.
    /// </summary>
    public class TimeoutHeap
    {
        private readonly HashSet<Scheduled> pending = new HashSet<Scheduled>();

        public IDisposable SetTimeout(TimeSpan delay, Action callback)
        {
            return Schedule(delay, Timeout.InfiniteTimeSpan, callback);
        }

        public IDisposable SetInterval(TimeSpan interval, Action callback)
        {
            return Schedule(interval, interval, callback);
        }

        private IDisposable Schedule(TimeSpan delay, TimeSpan interval, Action callback)
        {
            var scheduled = new Scheduled(this);
            lock (pending) pending.Add(scheduled);
            scheduled.Timer = new Timer(_ =>
            {
                if (interval == Timeout.InfiniteTimeSpan) scheduled.Dispose();
                callback();
            }, null, delay, interval);
            return scheduled;
        }

        private sealed class Scheduled : IDisposable
        {
            private readonly TimeoutHeap heap;

            public Scheduled(TimeoutHeap heap)
            {
                this.heap = heap;
            }

            public Timer Timer { get; set; }

            public void Dispose()
            {
                lock (heap.pending) heap.pending.Remove(this);
                Timer.Dispose();
            }
        }
    }
}
