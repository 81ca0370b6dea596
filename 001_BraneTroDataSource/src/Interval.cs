/*
 * Describes a chart time frame as a positive count of a DataIntervals unit and turns it into
 * seconds, time shifts and aligned bar start times. The extension methods test a unit against a
 * threshold by its numeric enum value. The constructor fixes the default shift once, while month
 * intervals can also get a calendar-exact shift from a given date. ToString and TryParse use a
 * number followed by a unit letter, but weeks and months cannot be parsed back.
 */
using System;

namespace BraneTro.DataSource
{
    public static class DataIntervalsExtension
    {
        /// <summary>
        /// True for DAYS and for every unit numbered below it; the three checks below apply the
        /// same test against their own unit.
        /// </summary>
        public static bool IsDaysOrMore(this DataIntervals interval)
        {
            return (int)interval <= (int)DataIntervals.DAYS;
        }

        public static bool IsMinutesOrMore(this DataIntervals interval)
        {
            return (int)interval <= (int)DataIntervals.MINUTE;
        }

        public static bool IsSecondsOrMore(this DataIntervals interval)
        {
            return (int)interval <= (int)DataIntervals.SECONDS;
        }

        public static bool IsTicksOrMore(this DataIntervals interval)
        {
            return (int)interval <= (int)DataIntervals.TICK;
        }
    }

    /// <summary>
    /// An immutable pair of count and unit. Equality is looser than ordering: CompareTo sorts by
    /// unit first, with the higher numeric value first, and then by count, while Equals also
    /// matches different units that give the same number of seconds.
    /// </summary>
    public sealed class Interval : IComparable<Interval>
    {
        private readonly int m_value;
        private readonly TimeSpan m_shift;
        private readonly DataIntervals m_base;

        /// <summary>
        /// Shift used for TICK intervals: one millisecond whatever the count.
        /// </summary>
        private static readonly TimeSpan s_tickShift = TimeSpan.FromMilliseconds(1.0);

        public static readonly Interval TICKS = new Interval(1, DataIntervals.TICK);

        public static readonly Interval S1 = new Interval(1, DataIntervals.SECONDS);

        public static readonly Interval M1 = new Interval(1, DataIntervals.MINUTE);

        public static readonly Interval D1 = new Interval(1, DataIntervals.DAYS);

        public static readonly Interval W1 = new Interval(1, DataIntervals.WEEKS);

        public static readonly Interval MH1 = new Interval(1, DataIntervals.MONTHS);

        /// <summary>
        /// Zero and negative counts are rejected. m_base must be assigned before GetShift runs,
        /// because GetShift switches on Base; with no date, a month shift is 30 days per unit.
        /// </summary>
        public Interval(int value, DataIntervals intervalBase)
        {
            if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
            m_value = value;
            m_base = intervalBase;
            m_shift = GetShift(value);
        }

        public int CompareTo(Interval other)
        {
            int res = -Base.CompareTo(other.Base);
            return res != 0 ? res : Value.CompareTo(other.Value);
        }

        public double ToMinutes()
        {
            return ToSeconds() / 60.0;
        }

        /// <summary>
        /// Whole seconds from fixed lengths: a day is 86400, a week 604800 and a month always 30
        /// days, so 2 weeks gives 1209600. Tick, volume and price-range intervals have no time
        /// length and return 0; ToMinutes divides this by 60.0, so 90S gives 1.5.
        /// </summary>
        public int ToSeconds()
        {
            switch (Base)
            {
                case DataIntervals.DAYS:
                    return m_value * 60 * 60 * 24;
                case DataIntervals.WEEKS:
                    return m_value * 60 * 60 * 24 * 7;
                case DataIntervals.MONTHS:
                    return m_value * 60 * 60 * 24 * 30;
                case DataIntervals.MINUTE:
                    return m_value * 60;
                case DataIntervals.SECONDS:
                    return m_value;
                case DataIntervals.TICK:
                case DataIntervals.VOLUME:
                case DataIntervals.PRICERANGE:
                    return 0;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The comparison operators call CompareTo on the left operand, so a null left side throws;
        /// == and != go through object.Equals and accept nulls.
        /// </summary>
        public static bool operator <(Interval i1, Interval i2)
        {
            return i1.CompareTo(i2) < 0;
        }

        public static bool operator >(Interval i1, Interval i2)
        {
            return i1.CompareTo(i2) > 0;
        }

        public static bool operator <=(Interval i1, Interval i2)
        {
            return i1.CompareTo(i2) <= 0;
        }

        public static bool operator >=(Interval i1, Interval i2)
        {
            return i1.CompareTo(i2) >= 0;
        }

        public static bool operator ==(Interval i1, Interval i2)
        {
            return Equals(i1, i2);
        }

        public static bool operator !=(Interval i1, Interval i2)
        {
            return !Equals(i1, i2);
        }

        /// <summary>
        /// Matches when count and unit are both equal, or when both units pass IsSecondsOrMore and
        /// ToSeconds agrees; for example, 60S and 1M both give 60 seconds.
        /// </summary>
        public bool Equals(Interval obj)
        {
            if (obj == null) return false;
            if (obj.Value == Value && Equals(obj.Base, Base)) return true;
            if (obj.Base.IsSecondsOrMore() && Base.IsSecondsOrMore() && obj.ToSeconds() == ToSeconds()) {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Interval);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return Base.IsSecondsOrMore() ? ToSeconds() : (m_value * 397) ^ Base.GetHashCode();
            }
        }

        public TimeSpan Shift => m_shift;

        /// <summary>
        /// Length of one unit of the interval (one minute for 5M).
        /// </summary>
        public TimeSpan GetShift() => GetShift(1);

        public TimeSpan GetShift(DateTime date)
        {
            return GetShift(Value, date);
        }

        /// <summary>
        /// The count is passed in, so callers can ask for a shift other than Value. Months get
        /// calendar lengths only when a date is given. Volume and price-range bars have no time
        /// step and return zero.
        /// </summary>
        public TimeSpan GetShift(int v, DateTime? date = null)
        {
            switch (Base)
            {
                case DataIntervals.TICK:
                    return s_tickShift;
                case DataIntervals.SECONDS:
                    return TimeSpan.FromSeconds(v);
                case DataIntervals.MINUTE:
                    return TimeSpan.FromMinutes(v);
                case DataIntervals.DAYS:
                    return TimeSpan.FromDays(v);
                case DataIntervals.WEEKS:
                    return TimeSpan.FromDays(v * 7);
                case DataIntervals.MONTHS:
                    return date.HasValue ? GetShiftForFloatingPeriod(v, date.Value) : TimeSpan.FromDays(v * 30);
                case DataIntervals.VOLUME:
                case DataIntervals.PRICERANGE:
                    return TimeSpan.Zero;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Measures v calendar months from the start of the month that holds date, so one month
        /// from a February start in a non-leap year is 28 days, and from a March start it is 31.
        /// </summary>
        private TimeSpan GetShiftForFloatingPeriod(int v, DateTime date)
        {
            var aligned = AlignDate(date);
            switch (Base)
            {
                case DataIntervals.MONTHS:
                    {
                        return aligned.AddMonths(v) - aligned;
                    }
                default:
                    {
                        throw new InvalidOperationException();
                    }
            }
        }

        /// <summary>
        /// Величина интервала
        /// </summary>
        public int Value => m_value;

        /// <summary>
        /// Тип интервалов
        /// </summary>
        public DataIntervals Base => m_base;

        public DateTime AlignTradeDate(DateTime dt)
        {
            return AlignDate(dt);
        }

        /// <summary>
        /// For weeks, days, minutes and seconds, the tick count is floored to a whole multiple of
        /// Shift counted from DateTime.MinValue, so a 5-minute interval turns 10:07:30 into
        /// 10:05:00. Weeks are 7-day blocks from DateTime.MinValue. Months drop to midnight on the
        /// first of the month. The result has DateTimeKind.Unspecified.
        /// </summary>
        public DateTime AlignDate(DateTime dt)
        {
            switch (Base)
            {
                case DataIntervals.WEEKS:
                case DataIntervals.DAYS:
                case DataIntervals.MINUTE:
                case DataIntervals.SECONDS:
                    var shiftTicks = Shift.Ticks;
                    return new DateTime(dt.Ticks / shiftTicks * shiftTicks);
                case DataIntervals.MONTHS:
                    return new DateTime(dt.Year, dt.Month, 1);
                case DataIntervals.TICK:
                case DataIntervals.VOLUME:
                case DataIntervals.PRICERANGE:
                    return dt;
                default:
                    throw new InvalidOperationException();
            }
        }


        /// <summary>
        /// TF>Value[0]+Base[0]
        /// MH1 as MO1
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Months take two letters of the enum name so that they differ from the single M of
            // minutes; 5 MINUTE prints as 5M.
            var len = Base == DataIntervals.MONTHS ? 2 : 1;
            return Value + Base.ToString().Substring(0, len);
        }

        /// <summary>
        ///  Парсит строку
        /// </summary>
        /// <param name="s"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static bool TryParse(string s, out Interval res)
        {
            res = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s.Length < 2) return false;
            DataIntervals baseValue;
            // Only the last character picks the unit, and the rest must parse as a positive int,
            // so "15M" gives 15 minutes and "0M" or "-5M" gives false.
            var suffix = s[s.Length - 1];
            switch (suffix)
            {
                case 'S':
                    baseValue = DataIntervals.SECONDS;
                    break;
                case 'M':
                    baseValue = DataIntervals.MINUTE;
                    break;
                case 'T':
                    baseValue = DataIntervals.TICK;
                    break;
                case 'D':
                    baseValue = DataIntervals.DAYS;
                    break;
                case 'V':
                    baseValue = DataIntervals.VOLUME;
                    break;
                case 'P':
                    baseValue = DataIntervals.PRICERANGE;
                    break;
                default:
                    return false;
            }
            int resValue;
            var value = s.Substring(0, s.Length - 1);
            if (int.TryParse(value, out resValue) && resValue > 0) {
                res = new Interval(resValue, baseValue);
                return true;
            }

            return false;
        }
    }
}
