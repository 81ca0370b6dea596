/*
 * Tests for BarUtils: recognising a series' interval from its spacing, compressing bars into
 * coarser time, tick-count, volume and price-range bars, mapping source bars back to the merged
 * bars, and finding day boundaries. Series come from the Bars, Volumes and Trades helpers, whose
 * prices, volumes and times follow simple formulas, so every expected merged value can be worked
 * out by hand. Many merged bars are checked through OriginalFirstIndex and OriginalLastIndex, the
 * range of source bars they cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class BarUtilsTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 3, 4, 10, 0, 0);

        // Bars one step apart; bar i has open 100+i, high 101+i, low 99+i, close 100.5+i and volume 10+i.
        internal static List<IDataBar> Bars(int count, TimeSpan step, DateTime? start = null)
        {
            var t = start ?? T0;
            return Enumerable.Range(0, count)
                .Select(i => (IDataBar)new DataBar(t + TimeSpan.FromTicks(step.Ticks * i), 100 + i, 101 + i, 99 + i, 100.5 + i, 10 + i))
                .ToList();
        }

        /// <summary>
        /// One-minute bars with Open and Close 10, High 10 + i and Low 10 − i, so a merged High
        /// tells which source bars went into it.
        /// </summary>
        private static List<IDataBar> Volumes(DateTime day, params double[] volumes)
        {
            return volumes.Select((v, i) => (IDataBar)new DataBar(day.AddMinutes(i), 10, 10 + i, 10 - i, 10, v)).ToList();
        }

        /// <summary>
        /// Seven seconds apart from T0, with price 50 + i and quantity 1; the ids become trade
        /// numbers.
        /// </summary>
        private static List<IDataBar> Trades(params long[] ids)
        {
            return ids.Select((id, i) => new Trade { TradeNo = id, Date = T0.AddSeconds(i * 7), Price = 50 + i, Quantity = 1 })
                .Select(t => t.ToOneTickBar()).ToList();
        }

        [Fact]
        public void J18_GetInterval_and_GetMiddleInterval_read_the_spacing_of_a_series()
        {
            Assert.Equal("5M", BarUtils.GetInterval(Bars(20, TimeSpan.FromMinutes(5))).ToString());
            var bars = new List<IDateBar> { new DateBar(T0), new DateBar(T0.AddSeconds(60)), new DateBar(T0.AddSeconds(180)), new DateBar(T0.AddDays(1)) };
            // Gaps of 60 s, 120 s and almost a day; the expected 90 s equals the mean of the two
            // short gaps.
            Assert.Equal(TimeSpan.FromSeconds(90), BarUtils.GetMiddleInterval(bars));
        }

        /// <summary>
        /// 90 minutes is not a whole number of hours and stays in minutes; 14 days is exactly 2
        /// weeks while 10 days is not; a zero gap gives "1T".
        /// </summary>
        [Theory]
        [InlineData(90 * 60, "90M")]
        [InlineData(14 * 86400, "2W")]
        [InlineData(10 * 86400, "10D")]
        [InlineData(30, "30S")]
        [InlineData(0, "1T")]
        public void J18_GetInterval_picks_the_coarsest_unit_the_smallest_gap_fills(int gapSeconds, string expected)
        {
            Assert.Equal(expected, BarUtils.GetInterval(Bars(10, TimeSpan.FromSeconds(gapSeconds))).ToString());
        }

        [Fact]
        public void J18_GetInterval_gives_months_only_for_bars_on_the_first_of_the_month()
        {
            // Quarterly steps from the first of January give "3MO".
            var monthly = Enumerable.Range(0, 6).Select(i => (IDateBar)new DateBar(new DateTime(2023, 1, 1).AddMonths(3 * i))).ToList();
            Assert.Equal("3MO", BarUtils.GetInterval(monthly).ToString());
        }

        [Fact]
        public void J19_CompressTo_merges_one_minute_bars_into_five_minute_bars()
        {
            // Ten one-minute bars from 10:02 to 10:11.
            var bars = Bars(10, TimeSpan.FromMinutes(1), T0.AddMinutes(2));
            var five = BarUtils.CompressTo(bars, new Interval(5, DataIntervals.MINUTE), Interval.M1);

            // Buckets start on the five-minute grid, so the first is dated 10:00 though its first
            // source is 10:02.
            Assert.Equal(new[] { T0, T0.AddMinutes(5), T0.AddMinutes(10) }, five.Select(b => b.Date));
            var first = (DataBar)five[0];
            // The first bucket holds sources 0–2: Open 100, High 101 + 2 = 103, Low 99, Close
            // 100.5 + 2 = 102.5, Volume 10 + 11 + 12 = 33.
            Assert.Equal((100, 103, 99, 102.5, 33.0), (first.Open, first.High, first.Low, first.Close, first.Volume));
            Assert.Equal((0, 2), (first.OriginalFirstIndex, first.OriginalLastIndex));
            Assert.Equal((8, 9), (five[2].OriginalFirstIndex, five[2].OriginalLastIndex));
            // Compression leaves the source bars unchanged.
            Assert.Equal(10, bars[0].Volume);
        }

        /// <summary>
        /// Cases: 12 minutes is not a multiple of 5, 5 minutes is finer than 15, 30 seconds is
        /// finer than a minute, and volume bars are a different kind of interval.
        /// </summary>
        [Theory]
        [InlineData(5, DataIntervals.MINUTE, 12, DataIntervals.MINUTE)]
        [InlineData(15, DataIntervals.MINUTE, 5, DataIntervals.MINUTE)]
        [InlineData(1, DataIntervals.MINUTE, 30, DataIntervals.SECONDS)]
        [InlineData(1, DataIntervals.MINUTE, 100, DataIntervals.VOLUME)]
        public void J19_CompressTo_refuses_targets_that_are_not_a_coarser_multiple(int cur, DataIntervals curBase, int target, DataIntervals targetBase)
        {
            Assert.Throws<InvalidIntervalsException>(() =>
                BarUtils.CompressTo(Bars(3, TimeSpan.FromMinutes(cur)), new Interval(target, targetBase), new Interval(cur, curBase)));
        }

        [Fact]
        public void J19_CompressTo_with_rtSkipSeconds_infers_the_source_and_refuses_tick_targets()
        {
            // Without a source interval, 120 one-minute bars still make two hourly bars of 60; a
            // tick-count target is refused with its own exception.
            var hour = BarUtils.CompressTo(Bars(120, TimeSpan.FromMinutes(1)), new Interval(60, DataIntervals.MINUTE), 0);
            Assert.Equal(new[] { 60, 60 }, hour.Select(b => b.OriginalLastIndex - b.OriginalFirstIndex + 1));
            Assert.Throws<InvalidOutputDataIntervalException>(() => BarUtils.CompressTo(Bars(3, TimeSpan.FromMinutes(1)), new Interval(5, DataIntervals.TICK), 0));
        }

        [Fact]
        public void J19_CompressTo_shift_moves_the_grid_and_never_starts_a_bar_after_its_first_source()
        {
            // Shift 5 moves the 15-minute grid to :05, :20 and so on; the first period starts at
            // 9:50, before its first source at 10:00, so it holds only 10:00–10:04, five bars,
            // followed by 15 and then the last 10.
            var bars = BarUtils.CompressTo(Bars(30, TimeSpan.FromMinutes(1)), new Interval(15, DataIntervals.MINUTE), Interval.M1, 0, 5);
            Assert.Equal(new[] { T0.AddMinutes(-10), T0.AddMinutes(5), T0.AddMinutes(20) }, bars.Select(b => b.Date));
            Assert.Equal(new[] { 5, 15, 10 }, bars.Select(b => b.OriginalLastIndex - b.OriginalFirstIndex + 1));
        }

        [Fact]
        public void J19_CompressTo_months_follow_the_calendar()
        {
            var days = Bars(90, TimeSpan.FromDays(1), new DateTime(2023, 1, 1));
            var months = BarUtils.CompressTo(days, Interval.MH1, Interval.D1);
            // Ninety days from 1 January 2023 split as January 31, February 28 and March 31.
            Assert.Equal(new[] { 31, 28, 31 }, months.Select(b => b.OriginalLastIndex - b.OriginalFirstIndex + 1));
            Assert.Equal(new DateTime(2023, 2, 1), months[1].Date);
        }

        [Fact]
        public void J19_CompressTo_tick_count_bars_from_trades_close_every_n_ticks()
        {
            var ticks = Trades(11, 12, 13, 14, 15, 16, 17);
            // Seven trades in groups of three give 3, 3 and a short last bar of 1, closing at
            // prices 52, 55 and 56.
            var bars = BarUtils.CompressTo(ticks, new Interval(3, DataIntervals.TICK), Interval.TICKS);

            Assert.Equal(new[] { 3, 3, 1 }, bars.Select(b => b.TicksCount));
            Assert.Equal(new[] { 0, 3, 6 }, bars.Select(b => b.OriginalFirstIndex));
            Assert.Equal(new[] { 52.0, 55, 56 }, bars.Select(b => b.Close));
            Assert.Equal(3, ((IDataBar)bars[1]).Volume);
        }

        [Fact]
        public void J19_CompressFromTicks_groups_ticks_by_period_and_averages_early_closes()
        {
            var ticks = Trades(1, 2, 3, 4, 5, 6, 7, 8, 9, 10);   // 7 s apart: 10:00:00 .. 10:01:03
            var bars = BarUtils.CompressFromTicks(ticks, new Interval(30, DataIntervals.SECONDS), 40);

            Assert.Equal(new[] { T0, T0.AddSeconds(30), T0.AddSeconds(60) }, bars.Select(b => b.Date));
            // Trades at 0, 7, 14, 21 and 28 s fall in the first 30 s, 35–56 s in the second, 63 s
            // in the third.
            Assert.Equal(new[] { 5, 4, 1 }, bars.Select(b => b.TicksCount));
            Assert.Equal(52.5, bars[0].PotensialOpen);      // closes 51..54 merged into the first bar
            var minute = BarUtils.CompressFromTicks(ticks, Interval.M1, 10);
            Assert.Equal(51, minute[0].PotensialOpen);        // only the close at 10:00:07 is within 10 s
        }

        [Fact]
        public void J20_CompressToVolume_splits_and_joins_bars_into_fixed_volumes()
        {
            var bars = Volumes(T0, 250, 30, 90);
            var result = BarUtils.CompressToVolume(bars, new Interval(100, DataIntervals.VOLUME));

            // 250 splits into 100, 100 and 50; that 50 joins 30 and 20 of the 90 to make the third
            // 100, and 70 remains. The third bar's High 12 comes from the third source bar, while
            // the first two keep High 10.
            Assert.Equal(new[] { 100.0, 100, 100, 70 }, result.Select(b => b.Volume));
            Assert.Equal(new[] { 10.0, 10, 12, 12 }, result.Select(b => b.High));
        }

        [Theory]
        [InlineData(new double[] { 50, 50, 100 }, new double[] { 100, 100 })]
        [InlineData(new double[] { 30, 20 }, new double[] { 50 })]
        [InlineData(new double[] { 0, 0 }, new double[0])]
        [InlineData(new double[] { 300 }, new double[] { 100, 100, 100 })]
        public void J20_CompressIntradayToVolumes_keeps_the_total_volume(double[] volumes, double[] expected)
        {
            // Total volume is kept: 30 + 20 close one short bar of 50, zero volume yields no bar,
            // and 300 splits into three.
            var result = BarUtils.CompressIntradayToVolumes(Volumes(T0, volumes), new Interval(100, DataIntervals.VOLUME));
            Assert.Equal(expected, result.Select(b => b.Volume));
        }

        [Fact]
        public void J20_CompressToVolume_never_lets_a_bar_cross_midnight()
        {
            var bars = Volumes(T0, 60, 60).Concat(Volumes(T0.AddDays(1), 60)).ToList();
            var split = BarUtils.CompressToVolume(bars, new Interval(100, DataIntervals.VOLUME));
            // The first day's leftover 20 becomes its own bar instead of being filled from the
            // next day's 60.
            Assert.Equal(new[] { 100.0, 20, 60 }, split.Select(b => b.Volume));

            var grouped = BarUtils.CompressToVolume(Volumes(T0, 1, 1, 1, 1).Concat(Volumes(T0.AddDays(1), 1, 1)).ToList(),
                new Interval(300, DataIntervals.VOLUME), new Interval(100, DataIntervals.VOLUME));
            // With 300 from 100 each merged bar takes three source bars; day one's fourth bar and
            // day two's two bars form separate short groups.
            Assert.Equal(new[] { (0, 2), (3, 3), (4, 5) }, grouped.Select(b => (b.OriginalFirstIndex, b.OriginalLastIndex)));
            // The single-bar form cuts 250 into 100, 100 and 50.
            Assert.Equal(new[] { 100.0, 100, 50 }, BarUtils.CompressToVolume(Volumes(T0, 250)[0], new Interval(100, DataIntervals.VOLUME)).Select(b => b.Volume));
        }

        [Fact]
        public void J21_CompressToPriceRange_closes_a_bar_when_the_range_exceeds_the_steps()
        {
            // highs/lows: 12/10, 14/9, 16/11, 17/15 with tick 1 and 5 steps
            var bars = new List<IDataBar>
            {
                new DataBar(T0, 11, 12, 10, 11, 1), new DataBar(T0.AddMinutes(1), 12, 14, 9, 13, 1),
                new DataBar(T0.AddMinutes(2), 13, 16, 11, 15, 1), new DataBar(T0.AddMinutes(3), 16, 17, 15, 16, 1),
            };
            var result = BarUtils.CompressToPriceRange(bars, new Interval(5, DataIntervals.PRICERANGE), 1);

            // The limit is 5 steps × tick 1 = 5: bars 0 and 1 span 14 − 9 = 5 and fit, adding bar
            // 2 would give 16 − 9 = 7; bar 2 then stands alone because adding bar 3 would give 17
            // − 11 = 6.
            Assert.Equal(new[] { (9.0, 14.0, 2.0), (11.0, 16.0, 1.0), (15.0, 17.0, 1.0) }, result.Select(b => (b.Low, b.High, b.Volume)));
        }

        [Fact]
        public void J21_CompressToPriceRange_generic_form_is_strict_and_splits_days()
        {
            var bars = new List<DataBar>
            {
                new DataBar(T0, 10, 11, 10, 11), new DataBar(T0.AddMinutes(1), 11, 12, 11, 12),
                new DataBar(T0.AddMinutes(2), 12, 12.25, 12, 12), new DataBar(T0.AddDays(1), 12, 12, 12, 12),
            };
            var result = BarUtils.CompressToPriceRange(bars, new Interval(8, DataIntervals.PRICERANGE), new Interval(1, DataIntervals.PRICERANGE), 0.25);
            // Limit 8 × 0.25 = 2: bars 0 and 1 span 12 − 10 = 2 and fit, bar 2 would make 2.25,
            // and bar 3 is on the next day.
            Assert.Equal(new[] { (0, 1), (2, 2), (3, 3) }, result.Select(b => (b.OriginalFirstIndex, b.OriginalLastIndex)));
            // A zero tick size is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => BarUtils.CompressToPriceRange(bars, new Interval(8, DataIntervals.PRICERANGE), new Interval(1, DataIntervals.PRICERANGE), 0));
        }

        [Fact]
        public void J22_Decompress_gives_each_source_bar_its_merged_bar()
        {
            var bars = Bars(10, TimeSpan.FromMinutes(1));
            var five = BarUtils.CompressTo(bars, new Interval(5, DataIntervals.MINUTE), Interval.M1);
            var map = BarUtils.Decompress(bars, Interval.M1, five, new Interval(5, DataIntervals.MINUTE), null, DecompressMethod.Method2);

            // Each of the ten minutes maps to the very five-minute bar instance that contains it.
            Assert.Equal(Enumerable.Repeat(five[0], 5).Concat(Enumerable.Repeat(five[1], 5)), map);
        }

        /// <summary>
        /// Nine five-minute bars from 10:00 against three 15-minute bars: Method2 maps each source
        /// to its own group, while Method1 holds the first merged bar for five sources and Method3
        /// for six, as the arrays show.
        /// </summary>
        [Theory]
        [InlineData(DecompressMethod.Method1, new[] { 0, 0, 0, 0, 0, 1, 1, 1, 2 })]
        [InlineData(DecompressMethod.Method2, new[] { 0, 0, 0, 1, 1, 1, 2, 2, 2 })]
        [InlineData(DecompressMethod.Method3, new[] { 0, 0, 0, 0, 0, 0, 1, 1, 1 })]
        public void J22_Decompress_methods_shift_the_switch_to_the_next_bar(DecompressMethod method, int[] expected)
        {
            var five = new Interval(5, DataIntervals.MINUTE);
            var fifteen = new Interval(15, DataIntervals.MINUTE);
            var bars = Bars(9, TimeSpan.FromMinutes(5));
            var merged = BarUtils.CompressTo(bars, fifteen, five);
            var map = BarUtils.Decompress(bars, five, merged, fifteen, merged, method);

            Assert.Equal(expected, map.Select(b => merged.IndexOf(b)));
        }

        [Fact]
        public void J22_Decompress_volume_and_price_range_follow_their_merged_groups()
        {
            var hundred = new Interval(100, DataIntervals.VOLUME);
            var bars = Volumes(T0, 1, 1, 1, 1).Concat(Volumes(T0.AddDays(1), 1, 1)).ToList();
            var merged = BarUtils.CompressToVolume(bars, new Interval(300, DataIntervals.VOLUME), hundred);
            var map = BarUtils.Decompress(bars, hundred, merged, new Interval(300, DataIntervals.VOLUME), merged, DecompressMethod.Method1);
            // The map repeats the volume grouping: three sources, one, then the next day's two.
            Assert.Equal(new[] { 0, 0, 0, 1, 2, 2 }, map.Select(b => merged.IndexOf(b)));

            var range = new Interval(1, DataIntervals.PRICERANGE);
            var rangeBars = BarUtils.CompressToPriceRange(bars, new Interval(2, DataIntervals.PRICERANGE), range, 1);
            var rangeMap = BarUtils.Decompress(bars, range, rangeBars, new Interval(2, DataIntervals.PRICERANGE), rangeBars, DecompressMethod.Method2);
            // With a 2-tick limit, bars 0 and 1 span 11 − 9 = 2, bars 2 and 3 each stand alone,
            // and the next day's bars 4 and 5 span 2 again.
            Assert.Equal(new[] { 0, 0, 1, 2, 3, 3 }, rangeMap.Select(b => rangeBars.IndexOf(b)));
            // Method3 is not supported for price-range bars.
            Assert.Throws<NotSupportedException>(() => BarUtils.Decompress(bars, range, rangeBars, new Interval(2, DataIntervals.PRICERANGE), rangeBars, DecompressMethod.Method3));
            var one = BarUtils.CompressToPriceRange(bars.Take(3).ToList(), new Interval(10, DataIntervals.PRICERANGE), range, 1);
            var oneMap = BarUtils.Decompress(bars.Take(3).ToList(), range, one, new Interval(10, DataIntervals.PRICERANGE), one, DecompressMethod.Method1);
            // A 10-tick limit takes all three bars into one merged bar, so every source maps to
            // it.
            Assert.Equal(new[] { one[0], one[0], one[0] }, oneMap);
        }

        [Fact]
        public void J23_FindFirstIndexForDate_and_NextDate_find_the_day_boundaries()
        {
            var bars = Bars(1000, TimeSpan.FromDays(0.01), T0.Date);   // 10 days x 100 bars
            // Index 850 lies on day 8, whose bars are 800–899.
            Assert.Equal(800, BarUtils.FindFirstIndexForDate(bars, 850));
            Assert.Equal(900, BarUtils.FindFirstIndexForNextDate(bars, 850));
        }

        /// <summary>
        /// On the last day the next-day index is 1000, one past the last bar.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 100)]
        [InlineData(50, 0, 100)]
        [InlineData(99, 0, 100)]
        [InlineData(100, 100, 200)]
        [InlineData(555, 500, 600)]
        [InlineData(899, 800, 900)]
        [InlineData(900, 900, 1000)]
        [InlineData(999, 900, 1000)]
        public void J23_day_boundaries_hold_on_every_day(int startIndex, int first, int next)
        {
            var bars = Bars(1000, TimeSpan.FromDays(0.01), T0.Date);
            Assert.Equal((first, next), (BarUtils.FindFirstIndexForDate(bars, startIndex), BarUtils.FindFirstIndexForNextDate(bars, startIndex)));
        }

        [Fact]
        public void J23_day_boundaries_hold_for_uneven_days()
        {
            // 500 one-minute bars from 01:00 end before midnight, then ten bars on each of nine
            // days (indices 500–589), then two bars (590 and 591).
            var bars = Bars(500, TimeSpan.FromMinutes(1), new DateTime(2024, 3, 4, 1, 0, 0))
                .Concat(Enumerable.Range(1, 9).SelectMany(d => Bars(10, TimeSpan.FromMinutes(1), new DateTime(2024, 3, 4 + d, 1, 0, 0))))
                .Concat(Bars(2, TimeSpan.FromMinutes(1), new DateTime(2024, 3, 14, 1, 0, 0))).ToList();
            Assert.Equal(500, BarUtils.FindFirstIndexForNextDate(bars, 0));
            // Index 570 is on the day holding 570–579.
            Assert.Equal(580, BarUtils.FindFirstIndexForNextDate(bars, 570));
            Assert.Equal(0, BarUtils.FindFirstIndexForDate(bars, 499));
            Assert.Equal(590, BarUtils.FindFirstIndexForDate(bars, 591));
        }
    }
}
