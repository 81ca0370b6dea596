/*
 * Queues callbacks on the runtime thread pool through one shared Instance and returns the pool's
 * own answer on whether the item was queued.
 */
using System.Threading;

namespace BraneTro.Utils.Profiling
{
    internal sealed class ReleaseThreadPoolProfiler : IThreadPoolProfiler
    {
        public static readonly IThreadPoolProfiler Instance = new ReleaseThreadPoolProfiler();

        private ReleaseThreadPoolProfiler()
        {
        }

        /// <summary>
        /// callback receives null as its state argument.
        /// </summary>
        public bool QueueUserWorkItem(WaitCallback callback)
        {
            return ThreadPool.QueueUserWorkItem(callback);
        }

        public bool QueueUserWorkItem(WaitCallback callback, object state)
        {
            return ThreadPool.QueueUserWorkItem(callback, state);
        }
    }
}
