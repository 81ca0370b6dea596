/*
 * Creates threads through one shared Instance and returns them unstarted, so the caller still sets
 * properties such as IsBackground and must call Start.
 */
using System.Threading;

namespace BraneTro.Utils.Profiling
{
    internal sealed class ReleaseThreadProfiler : IThreadProfiler
    {
        public static readonly IThreadProfiler Instance = new ReleaseThreadProfiler();

        private ReleaseThreadProfiler()
        {
        }

        public Thread Create(ThreadStart start)
        {
            return new Thread(start);
        }

        /// <summary>
        /// A maxStackSize of 0 keeps the default stack size.
        /// </summary>
        public Thread Create(ThreadStart start, int maxStackSize)
        {
            return new Thread(start, maxStackSize);
        }

        public Thread Create(ParameterizedThreadStart start)
        {
            return new Thread(start);
        }

        public Thread Create(ParameterizedThreadStart start, int maxStackSize)
        {
            return new Thread(start, maxStackSize);
        }
    }
}
