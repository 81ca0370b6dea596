/*
 * Wraps ThreadPool.QueueUserWorkItem so callers queue pool work through a replaceable interface.
 */
using System;
using System.Threading;

namespace BraneTro.Utils.Profiling
{
public interface IThreadPoolProfiler
{
        bool QueueUserWorkItem(WaitCallback callback);
        bool QueueUserWorkItem(WaitCallback callback, Object state);
	}
}
