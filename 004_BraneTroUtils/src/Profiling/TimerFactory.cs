/*
 * Hands out timers through a replaceable ITimerCreator, starting with a DefaultTimerCreator.
 * SetCreator swaps it for every later call. Every method calls the creator through ?., so after
 * SetCreator(null) each one returns null instead of throwing, and callers then get no timer.
 */
using System;
using System.Threading;

namespace BraneTro.Utils.Profiling {
    public static class TimerFactory {
        private static ITimerCreator s_creator = new DefaultTimerCreator();

        public static void SetCreator(ITimerCreator creator) {
            s_creator = creator;
        }

        public static ITimerProfiler CreateTimer() {
            return s_creator?.CreateTimer();
        }

        public static ITimerProfiler CreateTimer(double intervalMs) {
            return s_creator?.CreateTimer(intervalMs);
        }

        #region System.Threading.Timer
        // https://msdn.microsoft.com/en-us/library/system.threading.timer(v=vs.110).aspx
        public static IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, Object state, int dueTime, int period) {
            return s_creator?.CreateThreadingTimer(callback, state, dueTime, period);
        }

        public static IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, Object state, TimeSpan dueTime, TimeSpan period) {
            return s_creator?.CreateThreadingTimer(callback, state, dueTime, period);
        }

        /// <summary>
        /// The UInt32 and Int64 overloads take the same numeric types as the System.Threading.Timer
        /// constructors; the values are forwarded here without range checks.
        /// </summary>
        public static IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, Object state, UInt32 dueTime, UInt32 period) {
            return s_creator?.CreateThreadingTimer(callback, state, dueTime, period);
        }

        public static IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, Object state, Int64 dueTime, Int64 period) {
            return s_creator?.CreateThreadingTimer(callback, state, dueTime, period);
        }

        /// <summary>
        /// Only the callback is given; state, dueTime and period are left to the creator.
        /// </summary>
        public static IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback) {
            return s_creator?.CreateThreadingTimer(callback);
        }
        #endregion
    }
}
