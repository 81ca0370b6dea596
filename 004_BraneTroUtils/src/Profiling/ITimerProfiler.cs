/*
 * Mirrors the public surface of System.Timers.Timer, including its component and initialization
 * interfaces, so code can use such a timer through this interface and swap it out.
 */
using System;
using System.Timers;

namespace BraneTro.Utils.Profiling
{
	public interface ITimerProfiler : System.ComponentModel.IComponent, IDisposable,
		System.ComponentModel.ISupportInitialize
	{
		bool AutoReset { get; set; }
		bool Enabled { get; set; }
		double Interval { get; set; }
		event ElapsedEventHandler Elapsed;

		System.ComponentModel.ISynchronizeInvoke
			SynchronizingObject { get; set; }

		void Close();

		void Start();

		void Stop();
	}
} // namespace BraneTro.Utils.Profiling
