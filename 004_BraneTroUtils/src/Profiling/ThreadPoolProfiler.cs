/*
 * Sends thread-pool work items through a replaceable IThreadPoolProfiler held in a static field;
 * it starts as the release profiler, SetProfiler swaps it for all later calls, and both methods
 * only forward.
 */
using System.Threading;

namespace BraneTro.Utils.Profiling {
    public static class ThreadPoolProfiler {
        private static IThreadPoolProfiler s_profiler = ReleaseThreadPoolProfiler.Instance;

        public static void SetProfiler(IThreadPoolProfiler profiler) {
            s_profiler = profiler;
        }

        public static bool QueueUserWorkItem(WaitCallback callback) {
            return s_profiler.QueueUserWorkItem(callback);
        }

        public static bool QueueUserWorkItem(WaitCallback callback, object state) {
            return s_profiler.QueueUserWorkItem(callback, state);
        }
    }
}
