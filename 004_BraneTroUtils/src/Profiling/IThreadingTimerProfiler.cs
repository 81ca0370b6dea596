/*
 * Mirrors the Change and Dispose(WaitHandle) methods of System.Threading.Timer, letting callers
 * reschedule or dispose a timer through an interface.
 */
using System;
using System.Threading;

namespace BraneTro.Utils.Profiling
{
	public interface IThreadingTimerProfiler : IDisposable
	{
		bool Change(int dueTime, int period);
		bool Change(TimeSpan dueTime, TimeSpan period);
		bool Change(uint dueTime, uint period);
		bool Change(long dueTime, long period);
		bool Dispose(WaitHandle notifyObject);
	}
}
