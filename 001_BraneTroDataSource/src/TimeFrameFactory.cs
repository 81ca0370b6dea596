/*
 * Converts a count and a TimeFrameUnit into either a plain TimeSpan (Create) or an Interval for
 * bar building (GetInterval). Both methods throw InvalidEnumArgumentException for a unit they do
 * not list.
 */
using System;
using System.ComponentModel;

namespace BraneTro.DataSource
{
	public static class TimeFrameFactory
	{
		public static TimeSpan Create(int timeFrame, TimeFrameUnit timeFrameUnit)
		{
			switch (timeFrameUnit)
			{
				case TimeFrameUnit.Second:
					return TimeSpan.FromSeconds(timeFrame);
				case TimeFrameUnit.Minute:
					return TimeSpan.FromMinutes(timeFrame);
				case TimeFrameUnit.Hour:
					return TimeSpan.FromHours(timeFrame);
				case TimeFrameUnit.Day:
					return TimeSpan.FromDays(timeFrame);
				case TimeFrameUnit.Week:
					// Weeks are whole multiples of 7 days, so 3 weeks gives 21 days.
					return TimeSpan.FromDays(timeFrame * 7);
				case TimeFrameUnit.Month:
					// Months are taken as 30 days each, so 2 months gives 60 days whatever the
					// calendar lengths.
					return TimeSpan.FromDays(timeFrame * 30);
			}

			throw new InvalidEnumArgumentException(nameof(timeFrameUnit), (int)timeFrameUnit, typeof(TimeFrameUnit));
		}

		/// <summary>
		/// Unlike Create, this keeps calendar units as their own DataIntervals members instead of
		/// turning them into days.
		/// </summary>
		public static Interval GetInterval(int timeFrame, TimeFrameUnit timeFrameUnit)
		{
			switch (timeFrameUnit)
			{
				case TimeFrameUnit.Second:
					return new Interval(timeFrame, DataIntervals.SECONDS);
				case TimeFrameUnit.Minute:
					return new Interval(timeFrame, DataIntervals.MINUTE);
				case TimeFrameUnit.Hour:
					// DataIntervals has no hour member, so hours are given in minutes: 4 hours
					// becomes Interval(240, MINUTE).
					return new Interval(timeFrame * 60, DataIntervals.MINUTE);
				case TimeFrameUnit.Day:
					return new Interval(timeFrame, DataIntervals.DAYS);
				case TimeFrameUnit.Week:
					return new Interval(timeFrame, DataIntervals.WEEKS);
				case TimeFrameUnit.Month:
					return new Interval(timeFrame, DataIntervals.MONTHS);
			}

			throw new InvalidEnumArgumentException(nameof(timeFrameUnit), (int)timeFrameUnit, typeof(TimeFrameUnit));
		}
	}
}
