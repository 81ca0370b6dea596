/*
 * Checks the Interval value type and its helpers with xUnit facts and theories. It covers printing
 * and parsing of time-frame strings, aligning dates to bar starts, and equality and hashing across
 * units. It also covers ordering, calendar-aware week and month shifts, and unit threshold tests
 * on DataIntervals. The TimeFrameFactory and TimeFrameUtils conversions between units, spans and
 * intraday bar bounds are tested too. Each test builds its own values, so no state is shared and
 * the tests run in any order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class IntervalTests
    {
        [Fact]
        public void J24_Interval_prints_parses_aligns_and_converts_a_time_frame()
        {
            Assert.True(Interval.TryParse("15M", out var m15));
            Assert.Equal("15M", m15.ToString());
            // 10:37:30 aligned to a 15-minute frame drops the seconds and floors 37 minutes to 30,
            // giving 10:30.
            Assert.Equal(new DateTime(2024, 3, 4, 10, 30, 0), m15.AlignDate(new DateTime(2024, 3, 4, 10, 37, 30)));
            // 15 minutes times 60 gives the expected 900 seconds.
            Assert.Equal(900, m15.ToSeconds());
            // The shift expected for a 15-minute frame is one minute, not the frame length.
            Assert.Equal(TimeSpan.FromMinutes(1), m15.GetShift());
            // Four hours comes back as 240 minutes, so hour frames are expressed in minute units.
            Assert.Equal(new Interval(240, DataIntervals.MINUTE), TimeFrameFactory.GetInterval(4, TimeFrameUnit.Hour));
        }

        [Theory]
        [InlineData("30S", true)]
        [InlineData("5T", true)]
        [InlineData("2D", true)]
        [InlineData("100V", true)]
        [InlineData("8P", true)]
        [InlineData("1W", false)]
        [InlineData("1MO", false)]
        [InlineData("M", false)]
        [InlineData("xM", false)]
        [InlineData("0M", false)]
        [InlineData("-5S", false)]
        public void J24_TryParse_reads_what_ToString_writes_except_weeks_and_months(string text, bool parsed)
        {
            // A rejected string must leave the out value null, which the null-conditional in the
            // next line depends on. "1W" and "1MO" are refused, and "0M" and "-5S" show that the
            // count must be positive.
            Assert.Equal(parsed, Interval.TryParse(text, out var interval));
            // On success, the printed form must match the input exactly, so letters such as "T",
            // "V" and "P" round-trip unchanged.
            Assert.Equal(parsed ? text : null, interval?.ToString());
        }

        [Fact]
        public void J24_equal_intervals_hash_alike_and_find_each_other_as_keys()
        {
            // Sixty seconds must equal M1 and hash alike, so equality compares the span and not
            // the raw count and unit. The same holds below for 1440 minutes against D1.
            var sixtySeconds = new Interval(60, DataIntervals.SECONDS);
            Assert.True(sixtySeconds == Interval.M1);
            Assert.Equal(Interval.M1.GetHashCode(), sixtySeconds.GetHashCode());
            Assert.Equal(new Interval(1440, DataIntervals.MINUTE).GetHashCode(), Interval.D1.GetHashCode());
            // A lookup with an equal key built from other units proves that Equals and GetHashCode
            // agree.
            var byInterval = new Dictionary<Interval, string> { [Interval.M1] = "one minute" };
            Assert.True(byInterval.ContainsKey(sixtySeconds));
            // Tick and volume intervals with the same count stay unequal, because these units do
            // not convert to each other.
            Assert.NotEqual(new Interval(60, DataIntervals.TICK), new Interval(60, DataIntervals.VOLUME));
        }

        /// <summary>
        /// The last column is the expected sign. One month ranks above four weeks and one tick
        /// below one second, so the unit decides before the count.
        /// </summary>
        [Theory]
        [InlineData(1, DataIntervals.MINUTE, 1, DataIntervals.DAYS, -1)]
        [InlineData(5, DataIntervals.MINUTE, 15, DataIntervals.MINUTE, -1)]
        [InlineData(1, DataIntervals.MONTHS, 4, DataIntervals.WEEKS, 1)]
        [InlineData(1, DataIntervals.TICK, 1, DataIntervals.SECONDS, -1)]
        public void J24_CompareTo_orders_by_unit_then_count(int v1, DataIntervals b1, int v2, DataIntervals b2, int sign)
        {
            // Math.Sign keeps the test independent of the magnitude CompareTo returns.
            Assert.Equal(sign, Math.Sign(new Interval(v1, b1).CompareTo(new Interval(v2, b2))));
        }

        [Fact]
        public void J24_AlignDate_and_GetShift_follow_the_calendar_for_weeks_and_months()
        {
            // 6 March 2024 is a Wednesday, and weekly alignment is expected to give Monday 4 March
            // at midnight.
            var wednesday = new DateTime(2024, 3, 6, 15, 0, 0);
            Assert.Equal(new DateTime(2024, 3, 4), Interval.W1.AlignDate(wednesday));
            Assert.Equal(new DateTime(2024, 3, 1), Interval.MH1.AlignTradeDate(wednesday));
            // From a date in February 2023, a monthly shift is that month's 28 days, while the
            // parameterless Shift below is a fixed 30 days.
            Assert.Equal(TimeSpan.FromDays(28), Interval.MH1.GetShift(new DateTime(2023, 2, 10)));
            Assert.Equal(TimeSpan.FromDays(30), Interval.MH1.Shift);
            // Tick intervals leave a date unaligned.
            Assert.Equal(wednesday, new Interval(10, DataIntervals.TICK).AlignDate(wednesday));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Interval(0, DataIntervals.MINUTE));
        }

        [Theory]
        [InlineData(DataIntervals.WEEKS, true, true, true)]
        [InlineData(DataIntervals.DAYS, true, true, true)]
        [InlineData(DataIntervals.MINUTE, false, true, true)]
        [InlineData(DataIntervals.SECONDS, false, false, true)]
        [InlineData(DataIntervals.VOLUME, false, false, false)]
        public void J24_DataIntervalsExtension_tests_units_against_a_threshold(DataIntervals unit, bool days, bool minutes, bool seconds)
        {
            // Each unit is tested against three thresholds: weeks and days pass all of them,
            // minutes pass two, seconds one, and volume none.
            Assert.Equal((days, minutes, seconds), (unit.IsDaysOrMore(), unit.IsMinutesOrMore(), unit.IsSecondsOrMore()));
        }

        [Fact]
        public void J24_TimeFrameFactory_turns_units_into_spans()
        {
            Assert.Equal(TimeSpan.FromDays(21), TimeFrameFactory.Create(3, TimeFrameUnit.Week));
            // Months count as fixed 30-day spans here, so two months are 60 days, just as three
            // weeks are 21.
            Assert.Equal(TimeSpan.FromDays(60), TimeFrameFactory.Create(2, TimeFrameUnit.Month));
            Assert.Equal(Interval.MH1, TimeFrameFactory.GetInterval(1, TimeFrameUnit.Month));
            // An enum value with no name is rejected with InvalidEnumArgumentException.
            Assert.Throws<InvalidEnumArgumentException>(() => TimeFrameFactory.Create(1, (TimeFrameUnit)42));
        }

        [Theory]
        [InlineData(7, "00:15", "00:14", "00:21")]
        [InlineData(7, "23:58", "23:55", "1.00:00")]
        [InlineData(15, "10:37", "10:30", "10:45")]
        public void J24_TimeFrameUtils_bounds_of_an_intraday_bar_stop_at_midnight(int minutes, string at, string first, string last)
        {
            var day = new DateTime(2024, 3, 4);
            var frame = TimeSpan.FromMinutes(minutes);
            TimeFrameUtils.GetFirstBounds(frame, day + TimeSpan.Parse(at), out var f1, out var l1);
            DateTime f2 = default, l2 = default;
            // GetBounds, starting from default values, must produce the same pair as
            // GetFirstBounds.
            TimeFrameUtils.GetBounds(frame, day + TimeSpan.Parse(at), ref f2, ref l2);
            Assert.Equal((day + TimeSpan.Parse(first), day + TimeSpan.Parse(last)), (f1, l1));
            Assert.Equal((f1, l1), (f2, l2));
        }

        [Fact]
        public void J24_TimeFrameUtils_moves_day_bounds_forward_from_a_previous_result()
        {
            var frame = TimeSpan.FromDays(2);
            TimeFrameUtils.GetFirstBounds(frame, new DateTime(2024, 3, 4, 12, 0, 0), out var first, out var last);
            // Starting from the pair GetFirstBounds left, GetBounds moves forward to the two-day
            // window holding 9 March 01:00. The expected 8–10 March keeps an even two-day step
            // from 4 March.
            TimeFrameUtils.GetBounds(frame, new DateTime(2024, 3, 9, 1, 0, 0), ref first, ref last);
            Assert.Equal((new DateTime(2024, 3, 8), new DateTime(2024, 3, 10)), (first, last));
        }
    }
}
