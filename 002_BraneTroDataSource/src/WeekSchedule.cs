/*
 * Keeps seven day schedules indexed Monday = 0 to Sunday = 6, plus a master IsEnabled flag that is
 * separate from the per-day flags. Any change on a day is passed on as a "Days" change of the
 * week, and m_firingPropertyChanged stops a handler from raising a nested notification. Current
 * and NearestState find the day that applies to the present clock, using GetCurrentTime and
 * CurrentDate. Clone builds a copy with its own day objects, and ReadXml/WriteXml store the flag
 * and one Day element per index.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Расписание на неделю.
	/// </summary>
	public class WeekSchedule : INotifyPropertyChanged, ICloneable, IXmlSerializable
	{
		private bool m_enabled;
		private readonly DaySchedule[] m_day;
		/// <summary>
		/// Set while PropertyChanged runs, so a handler that changes the schedule does not start a
		/// second, nested notification.
		/// </summary>
		private bool m_firingPropertyChanged;

		public WeekSchedule() : this(false)
		{
		}

		/// <summary>
		/// With roundTheClock, each day's Start and Stop are both 00:00; otherwise each day runs
		/// 09:55–23:55. Every day starts disabled. DateTime.MinValue is a Monday, so MinValue plus
		/// the index gives the matching weekday.
		/// </summary>
		public WeekSchedule(bool roundTheClock)
		{
			var startTime = roundTheClock ? new TimeSpan(0, 0, 0) : new TimeSpan(9, 55, 0);
			var stopTime = roundTheClock ? new TimeSpan(0, 0, 0) : new TimeSpan(23, 55, 0);
			var date0 = DateTime.MinValue;
			m_day = new[]
			{
				new DaySchedule(this, 0, date0) { IsEnabled = false, Start = startTime, Stop = stopTime },
				new DaySchedule(this, 1, date0.AddDays(1)) { IsEnabled = false, Start = startTime, Stop = stopTime },
				new DaySchedule(this, 2, date0.AddDays(2)) { IsEnabled = false, Start = startTime, Stop = stopTime },
				new DaySchedule(this, 3, date0.AddDays(3)) { IsEnabled = false, Start = startTime, Stop = stopTime },
				new DaySchedule(this, 4, date0.AddDays(4)) { IsEnabled = false, Start = startTime, Stop = stopTime },
				new DaySchedule(this, 5, date0.AddDays(5)) { IsEnabled = false, Start = startTime, Stop = stopTime },
				new DaySchedule(this, 6, date0.AddDays(6)) { IsEnabled = false, Start = startTime, Stop = stopTime }
			};
			SubscribePropertyChanged();
		}

		/// <summary>
		/// The copy gets new DaySchedule objects owned by the copy, with only IsEnabled, Start and
		/// Stop taken over. Handlers attached to the source's events are not carried over.
		/// </summary>
		private WeekSchedule(WeekSchedule ws)
		{
			m_enabled = ws.m_enabled;
			m_day = new DaySchedule[7];
			var date0 = DateTime.MinValue;
			for (var i = 0; i < ws.m_day.Length; i++)
			{
				var ds0 = ws.m_day[i];
				var ds = new DaySchedule(this, i, date0.AddDays(i))
				{
					IsEnabled = ds0.IsEnabled,
					Start = ds0.Start,
					Stop = ds0.Stop
				};
				m_day[i] = ds;
			}
			SubscribePropertyChanged();
		}

		private void SubscribePropertyChanged()
		{
			foreach (var daySchedule in m_day)
			{
				daySchedule.PropertyChanged += ScheduleOnPropertyChanged;
			}
		}

		/// <summary>
		/// Every property change on any day is reported under the single name "Days".
		/// </summary>
		private void ScheduleOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			OnPropertyChanged("Days");
		}

		public DaySchedule[] Days
		{
			get
			{
				return m_day;
			}
		}

		/// <summary>
		/// True when at least one day is enabled, whatever the master IsEnabled flag says.
		/// </summary>
		public bool IsDefined
		{
			get
			{
				return m_day.Any(sch => sch.IsEnabled);
			}
		}

		public bool IsEnabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value)
					return;
				m_enabled = value;
				OnPropertyChanged("IsEnabled");
				OnPropertyChanged("NearestState");
			}
		}

		/// <summary>
		/// Gives "Not defined" when no day is enabled.
		/// </summary>
		public string NearestState
		{
			get
			{
				int index = GetNearestScheduleIndex();
				if (index != -1)
				{
					var day = m_day[index];
					return DayScheduleToString(day);
				}
				return "Not defined";
			}
		}

		/// <summary>
		/// Returns -1 when no day is enabled. Today is chosen if it is enabled and its window has
		/// not ended. Otherwise the loop moves forward one day at a time to the next enabled day.
		/// It always ends within seven steps, because IsDefined guarantees an enabled day. Example:
		/// on Wednesday at 22:00, with Wednesday 10:00–18:00 and Friday enabled, the result is 4.
		/// </summary>
		private int GetNearestScheduleIndex()
		{
			if (IsDefined)
			{
				var date = CurrentDate;
				var dayOfWeek = date.DayOfWeek;
				var indexDay = GetDayOfWeekIndex(dayOfWeek);
				var day = m_day[indexDay];
				if (day.IsEnabled && IsWillStart(day))
					return indexDay;
				do
				{
					date = date.AddDays(1);
					dayOfWeek = date.DayOfWeek;
					indexDay = GetDayOfWeekIndex(dayOfWeek);
					day = m_day[indexDay];
				} while (!day.IsEnabled);
				return indexDay;
			}
			return -1;
		}

		/// <summary>
		/// For a window inside one day (Start &lt; Stop), true while Stop is still ahead; for
		/// example, 09:55–23:55 at 23:58 gives false. When Start &gt;= Stop, it is always true.
		/// </summary>
		private bool IsWillStart(DaySchedule sch)
		{
			var dt = GetCurrentTime();
			if (sch.Start < sch.Stop)
				return sch.Stop > dt;
			return true;
		}

		/// <summary>
		/// Текущий день недели.
		/// </summary>
		public DaySchedule Current
		{
			get
			{
				// Вчерашний день
				DaySchedule beforeDay = GetScheduleForDate(CurrentDate.AddDays(-1));
				// Текущий день (от начала дня)
				DaySchedule currentDay = GetScheduleForDate(CurrentDate);
				TimeSpan dt = GetCurrentTime();
				// Yesterday is returned while it is enabled, marked IsOverday, and the clock has
				// not reached its Stop.
				if (beforeDay.IsEnabled && (beforeDay.IsOverday && beforeDay.Stop > dt))
					return beforeDay;
				if (currentDay.IsEnabled && (currentDay.IsOverday && currentDay.Stop > dt))
					return beforeDay;
				return currentDay;
			}
		}

		/// <summary>
		/// These are virtual so that a subclass can supply its own date and time of day.
		/// </summary>
		protected virtual DateTime CurrentDate { get { return DateTime.Now; } }

		protected virtual TimeSpan GetCurrentTime()
		{
			return DateTime.Now - DateTime.Today;
		}

		/// <summary>
		/// Возвращает расписание для указанной даты.
		/// </summary>
		public DaySchedule GetScheduleForDate(DateTime date)
		{
			DayOfWeek dayOfWeek = date.DayOfWeek;
			int index = GetDayOfWeekIndex(dayOfWeek);
			return m_day[index];
		}

		/// <summary>
		/// Monday-first numbering. Any value outside the DayOfWeek names falls back to 0.
		/// </summary>
		public static int GetDayOfWeekIndex(DayOfWeek dayOfWeek)
		{
			switch (dayOfWeek)
			{
				case DayOfWeek.Monday:
					return 0;
				case DayOfWeek.Tuesday:
					return 1;
				case DayOfWeek.Wednesday:
					return 2;
				case DayOfWeek.Thursday:
					return 3;
				case DayOfWeek.Friday:
					return 4;
				case DayOfWeek.Saturday:
					return 5;
				case DayOfWeek.Sunday:
					return 6;
				default:
					return 0;
			}
		}

		public static string ConvertDayOfWeekToString(DateTime dt)
		{
			// Gives the abbreviated day name ("ddd") in the culture from RM.CurrentCulture.
			return dt.ToString("ddd", RM.CurrentCulture);
		}

		/// <summary>
		/// The stop day moves to the next weekday when Start &gt; Stop. For example, Friday (index
		/// 4) with 22:00–02:00 gives "Fri 22:00 - Sat 2:00" in an English culture. A negative Start
		/// or Stop makes new DateTime(ticks) throw ArgumentOutOfRangeException, and the method then
		/// returns "Invalid time".
		/// </summary>
		public static string DayScheduleToString(DaySchedule daySchedule)
		{
			try
			{
				var start = new DateTime(daySchedule.Start.Ticks);
				DateTime dateStop;
				DateTime dayOfWeek;
				unchecked
				{
					var date00 = DateTime.MinValue;
					dayOfWeek = date00.AddDays(daySchedule.DayOfWeekIndex);
					dateStop = daySchedule.Start > daySchedule.Stop ? dayOfWeek.AddDays(1) : dayOfWeek;
				}
				var stop = new DateTime(daySchedule.Stop.Ticks);
				return string.Format("{0} {1:H:mm} - {2} {3:H:mm}", ConvertDayOfWeekToString(dayOfWeek), start, ConvertDayOfWeekToString(dateStop), stop);
			}
			catch (System.Reflection.TargetInvocationException tie)
			{
				s_log.Debug(string.Format("Invalid schedule time {0} - {1}", daySchedule.Start, daySchedule.Stop), tie);
				return "Invalid time";
			}
			catch (ArgumentOutOfRangeException aor)
			{
				s_log.Debug(string.Format("Invalid schedule time {0} - {1}", daySchedule.Start, daySchedule.Stop), aor);
				return "Invalid time";
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the caller's name when no name is passed.
		/// </summary>
		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null && !m_firingPropertyChanged)
			{
				m_firingPropertyChanged = true;
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				m_firingPropertyChanged = false;
			}
		}

		public object Clone()
		{
			return new WeekSchedule(this);
		}

		/// <summary>
		/// Returning null is what IXmlSerializable expects.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// The reader must sit on the schedule element. Setting IsEnabled here raises events, so
		/// subscribers react while loading is still going on. A Day element with a missing or
		/// out-of-range Index is skipped. A missing Enable attribute gives false, while a Start or
		/// Stop that cannot be parsed leaves the old value. Negative spans become zero.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			string svalue = reader.GetAttribute("IsEnabled");
			IsEnabled = ParseBool(svalue);
			reader.ReadToFollowing("Day");
			while (reader.IsStartElement("Day"))
			{
				svalue = reader.GetAttribute("Index");
				if (int.TryParse(svalue, out var index))
				{
					if (index >= 0 && index <= 6)
					{
						var ds = m_day[index];
						svalue = reader.GetAttribute("Enable");
						ds.IsEnabled = ParseBool(svalue);
						svalue = reader.GetAttribute("Start");
						if (TimeSpan.TryParse(svalue, out var ts))
						{
							if (ts.Ticks < 0) ts = default(TimeSpan);
							ds.Start = ts;
						}
						svalue = reader.GetAttribute("Stop");
						if (TimeSpan.TryParse(svalue, out ts))
						{
							if (ts.Ticks < 0) ts = default(TimeSpan);
							// Stop keeps only hours and minutes, so "1.02:30:45" becomes 02:30.
							// Start keeps the full parsed value.
							ds.Stop = new TimeSpan(ts.Hours, ts.Minutes, 0);
						}
					}
				}
				// Steps past the current Day element. IsStartElement skips whitespace, and the
				// loop ends at the first node that is not a Day element.
				reader.Read();
			}

			// пропускаем end..
			reader.Read();
		}

		/// <summary>
		/// A missing or unparsable value counts as false.
		/// </summary>
		private static bool ParseBool(string svalue)
		{
			if (bool.TryParse(svalue, out var value))
				return value;
			return false;
		}

		public void WriteXml(XmlWriter writer)
		{
			// bool.ToString gives "True"/"False", and TimeSpan.ToString gives the constant format.
			// ReadXml parses both back.
			writer.WriteAttributeString("IsEnabled", IsEnabled.ToString());
			for (var i = 0; i < m_day.Count(); i++)
			{
				var ds = m_day[i];
				writer.WriteStartElement("Day");
				writer.WriteAttributeString("Index", i.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Enable", ds.IsEnabled.ToString());
				writer.WriteAttributeString("Start", ds.Start.ToString());
				writer.WriteAttributeString("Stop", ds.Stop.ToString());
				writer.WriteEndElement();
			}
		}

		#region Logger implementation
		private static readonly Microsoft.Extensions.Logging.ILogger s_log = LoggerManager.GetLogger<WeekSchedule>();
		#endregion Logger implementation
	}
}
