/*
 * One day's trading session inside a WeekSchedule. It holds an enabled flag and start and stop
 * times that raise change notifications; a session is overnight when Start is later than Stop. The
 * IDataErrorInfo indexer checks Start against the previous day's overnight session and Stop
 * against the next day's. It reaches the neighbours through the parent's Days with indices
 * wrapping over 0 to 6.
 */
namespace BraneTro.DataSource
{
	using System;
	using System.ComponentModel;

	using BraneTro.Utils;

	/// <summary>
	/// A model representing a storage of session parameters represented 
	/// when the market opens until it closes.
	/// </summary>
	public sealed class DaySchedule : NotifyPropertyChanged, ICloneable, IDataErrorInfo
	{
		private readonly WeekSchedule m_parent;

		private readonly int m_index;

		private readonly DateTime m_dayOfWeek;

		private bool m_enabled;

		private TimeSpan m_start;

		private TimeSpan m_stop;

		public DaySchedule(WeekSchedule parent, int index, DateTime dayOfWeek)
		{
			m_parent = parent;
			m_index = index;
			m_dayOfWeek = dayOfWeek;
			DayOfWeek = WeekSchedule.ConvertDayOfWeekToString(dayOfWeek);
			LongDayOfWeek = dayOfWeek.ToString("dddd", RM.CurrentCulture);
		}

		public int DayOfWeekIndex
		{
			get
			{
				return m_index;
			}
		}
		public string DayOfWeek
		{
			get;
			private set;
		}

		public string LongDayOfWeek
		{
			get;
			private set;
		}

		public DateTime DateDayOfWeek
		{
			get
			{
				return m_dayOfWeek;
			}
		}

		public bool IsEnabled
		{
			get
			{
				return m_enabled;
			}

			set
			{
				m_enabled = value;
				OnPropertyChanged("IsEnabled");
			}
		}

		public TimeSpan Start
		{
			get
			{
				return m_start;
			}

			set
			{
				m_start = value;
				OnPropertyChanged("Start");
			}
		}

		public TimeSpan Stop
		{
			get
			{
				return m_stop;
			}

			set
			{
				m_stop = value;
				OnPropertyChanged("Stop");
			}
		}

		public bool IsOverday
		{
			get
			{
				return Start > Stop;
			}
		}

		/// <summary>
		/// Both ends are excluded. For an overnight session of 22:00 to 06:00, 23:00 and 05:00 are
		/// inside and 12:00 is not. When Start equals Stop, every time except that exact one counts
		/// as inside.
		/// </summary>
		public bool IsInsideInterval(TimeSpan time)
		{
			if (Start < Stop)
				return Start < time && time < Stop;

			return Start < time || time < Stop;
		}

		/// <summary>
		/// Клонирование дня расписания.
		/// </summary>
		public object Clone()
		{
			// Shallow copy: the clone shares the same parent WeekSchedule.
			return MemberwiseClone();
		}

		public override string ToString()
		{
			if (IsEnabled)
			{
				// Converted to DateTime only so that the short-time format pattern can be applied.
				var start = new DateTime(Start.Ticks);
				var stop = new DateTime(Stop.Ticks);
				return string.Format("{0:t} - {1:t}", start, stop);
			}

			return "Not used";
		}

		public string Error
		{
			get
			{
				return null;
			}
		}

		public string this[string columnName]
		{
			get
			{
				string result = null;

				if (IsEnabled)
				{
					if (columnName == "Start")
					{
						// Index 0 wraps to 6, so the first day is checked against the last.
						int prevDayIndex =  m_index == 0 ? 6 : m_index - 1;
						var prevDay = m_parent.Days[prevDayIndex];
						if (prevDay.IsEnabled)
						{
							// Flags only a previous overnight session that ends after this Start.
							// For example, previous day 22:00 to 06:00 and Start 05:00 give the
							// "PM.CrossError" key.
							if (prevDay.Start > prevDay.Stop)
							{
								if (Start < prevDay.Stop)
									result = "PM.CrossError";
							}
						}
					}
					else if (columnName == "Stop")
					{
						int nextDayIndex = m_index == 6 ? 0 : m_index + 1;
						var nextDay = m_parent.Days[nextDayIndex];
						if (nextDay.IsEnabled)
						{
							// Only an overnight session is checked: 22:00 to 06:00 with the next
							// day starting at 05:00 is an error.
							if (Start > Stop && nextDay.Start < Stop)
								result = "PM.CrossError";
						}
					}
				}

				return result;
			}
		}
	}
}
