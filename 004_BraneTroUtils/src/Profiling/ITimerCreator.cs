/*
 * Hands out both kinds of timer as interfaces, and the threading overloads mirror the
 * System.Threading.Timer constructors.
 */
using System.Threading;

namespace BraneTro.Utils.Profiling
{
	public interface ITimerCreator
	{
		ITimerProfiler CreateTimer();
		ITimerProfiler CreateTimer(double interval);

		IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, int dueTime, int period);

		IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, System.TimeSpan dueTime,
			System.TimeSpan period);

		IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, uint dueTime, uint period);
		IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback, object state, long dueTime, long period);

		/// <summary>
		/// Takes only a callback, matching the one-argument System.Threading.Timer constructor,
		/// whose timer does not fire until Change sets a due time.
		/// </summary>
		IThreadingTimerProfiler CreateThreadingTimer(TimerCallback callback);
	}
}
