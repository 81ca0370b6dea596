/*
 * Default ITimerCreator that hands out the Release timer implementations. CreateTimer builds a
 * ReleaseTimerProfiler with or without an interval, and each CreateThreadingTimer overload builds
 * a ReleaseThreadingTimerProfiler from the same callback, state and timing arguments it received.
 */
using System;
using System.Threading;

namespace BraneTro.Utils.Profiling
{
    /// <summary>
    /// Стандартный создатель таймеров
    /// </summary>
    internal sealed class DefaultTimerCreator : ITimerCreator
    {
        public ITimerProfiler CreateTimer()
        {
            return new ReleaseTimerProfiler();
        }

        public ITimerProfiler CreateTimer(double interval)
        {
            return new ReleaseTimerProfiler(interval);
        }

        public IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, int dueTime, int period)
        {
            return new ReleaseThreadingTimerProfiler(callback, state, dueTime, period);
        }

        public IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
        {
            return new ReleaseThreadingTimerProfiler(callback, state, dueTime, period);
        }

        /// <summary>
        /// The int, TimeSpan, uint and long overloads differ only in how dueTime and period are
        /// typed; none of them converts or checks the values before passing them on.
        /// </summary>
        public IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, uint dueTime, uint period)
        {
            return new ReleaseThreadingTimerProfiler(callback, state, dueTime, period);
        }

        public IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, long dueTime, long period)
        {
            return new ReleaseThreadingTimerProfiler(callback, state, dueTime, period);
        }

        /// <summary>
        /// The callback-only overload passes no state or timing values.
        /// </summary>
        public IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback)
        {
            return new ReleaseThreadingTimerProfiler(callback);
        }
    }
}
