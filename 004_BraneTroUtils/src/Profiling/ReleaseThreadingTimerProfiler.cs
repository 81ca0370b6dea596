/*
 * Holds one System.Threading.Timer built by whichever public constructor is used and forwards
 * Change and both Dispose calls to it; every public constructor chains into the private one, so
 * m_timer is set exactly once.
 */
using System;
using System.Threading;

namespace BraneTro.Utils.Profiling
{
    internal sealed class ReleaseThreadingTimerProfiler : IThreadingTimerProfiler
    {
        private readonly Timer m_timer;

        /// <summary>
        /// Both values are in milliseconds: 0 and 1000 fire at once and then every second, while a
        /// period of Timeout.Infinite fires only once.
        /// </summary>
        public ReleaseThreadingTimerProfiler(TimerCallback callback, object state, int dueTime, int period) :
            this(new Timer(callback, state, dueTime, period))
        {
        }

        public ReleaseThreadingTimerProfiler(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period) :
            this(new Timer(callback, state, dueTime, period))
        {
        }

        public ReleaseThreadingTimerProfiler(TimerCallback callback, object state, uint dueTime, uint period) :
            this(new Timer(callback, state, dueTime, period))
        {
        }

        public ReleaseThreadingTimerProfiler(TimerCallback callback, object state, long dueTime, long period) :
            this(new Timer(callback, state, dueTime, period))
        {
        }

        /// <summary>
        /// The one-argument Timer starts with infinite due time and period, so nothing fires until
        /// Change is called, and the callback gets the inner Timer, not this wrapper, as state.
        /// </summary>
        public ReleaseThreadingTimerProfiler(TimerCallback callback) :
            this(new Timer(callback))
        {
        }

        private ReleaseThreadingTimerProfiler(Timer timer)
        {
            m_timer = timer;
        }

        public bool Change(int dueTime, int period)
        {
            return m_timer.Change(dueTime, period);
        }

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            return m_timer.Change(dueTime, period);
        }

        public bool Change(uint dueTime, uint period)
        {
            return m_timer.Change(dueTime, period);
        }

        public bool Change(long dueTime, long period)
        {
            return m_timer.Change(dueTime, period);
        }

        public bool Dispose(WaitHandle notifyObject)
        {
            return m_timer.Dispose(notifyObject);
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
