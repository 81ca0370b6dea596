/*
 * Schedule contracts: a connectable source with a week schedule that can be blocked, and that
 * raises ScheduleChanged with itself and the new schedule.
 */
using BraneTro.DataCommon;

namespace BraneTro.DataSource
{
	public delegate void ScheduleChangedHandler(IConnectable ds, WeekSchedule schedule);

	public interface IScheduleSupport : IConnectable
	{
		WeekSchedule Schedule { get; set; }

		void Block();

		event ScheduleChangedHandler ScheduleChanged;
	}

	public interface IScheduleSettings
	{
		WeekSchedule Schedule { get; set; }
	}
}
