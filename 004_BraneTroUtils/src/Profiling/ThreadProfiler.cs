/*
 * Creates threads through a replaceable IThreadProfiler kept in a static field, which starts as
 * the release profiler and which SetProfiler swaps for every later call. Each Create overload only
 * forwards to the profiler's matching member and returns the Thread it gives.
 */
using System.Threading;

namespace BraneTro.Utils.Profiling {
    /// <summary>
    /// Methods <see href="https://msdn.microsoft.com/en-us/library/system.threading.thread(v=vs.110).aspx"/>
    /// </summary>
    public static class ThreadProfiler {
        private static IThreadProfiler s_profiler = ReleaseThreadProfiler.Instance;

        public static void SetProfiler(IThreadProfiler profiler) {
            s_profiler = profiler;
        }

        /// <summary>
        /// Порождает поток
        /// https://msdn.microsoft.com/en-us/library/system.threading.thread.start(v=vs.110).aspx
        /// </summary>
        public static Thread Create(ThreadStart start) {
            return s_profiler.Create(start);
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/system.threading.thread.start(v=vs.110).aspx
        /// </summary>
        public static Thread Create(ThreadStart start, int maxStackSize) {
            // maxStackSize is forwarded without any check here.
            return s_profiler.Create(start, maxStackSize);
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/system.threading.thread.start(v=vs.110).aspx
        /// </summary>
        public static Thread Create(ParameterizedThreadStart start) {
            // With ParameterizedThreadStart the thread body receives one object argument.
            return s_profiler.Create(start);
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/system.threading.thread.start(v=vs.110).aspx
        /// </summary>
        public static Thread Create(ParameterizedThreadStart start, int maxStackSize) {
            return s_profiler.Create(start, maxStackSize);
        }
    }
}
