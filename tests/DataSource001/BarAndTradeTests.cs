/*
 * Unit tests for bar and trade values: how bars merge, clone, store and restore, how placeholder
 * ("additional") bars take prices from the bar they follow, how wrapper and empty bars behave, and
 * how trades turn into bars, lots, numbers and grouped lists. Each test builds small values around
 * the fixed time T0, applies one operation and compares several fields at once as a tuple. Storage
 * checks go through RoundTrip, which writes with Store and reads into a fresh object with Restore
 * at a chosen cache version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class BarAndTradeTests
    {
        /// <summary>
        /// 10:00 on a fixed day; the "24-03-04 10:00:00.000" inside the expected TradeWithOwner
        /// text comes from it.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 4, 10, 0, 0);

        /// <summary>
        /// Rewinds the stream between writing and reading and returns the object read into, so
        /// callers can compare it with the original; the version defaults to the current
        /// CacheVersion.
        /// </summary>
        private static T RoundTrip<T>(T bar, T into, int version = BaseBar.CacheVersion) where T : IStorable
        {
            var ms = new MemoryStream();
            bar.Store(new BinaryWriter(ms));
            ms.Position = 0;
            into.Restore(new BinaryReader(ms), version);
            return into;
        }

        [Fact]
        public void J25_DataBar_merges_clones_stores_and_makes_a_placeholder()
        {
            var bar = new DataBar(T0, 10, 12, 9, 11, 100, 500, 7);
            var merged = (DataBar)bar.Clone();
            merged.Add(new DataBar(T0.AddMinutes(1), 11, 13, 10, 12, 40, 520, 8));

            // Merging keeps the first Open 10, takes the higher High 13 and lower Low 9, the
            // second bar's Close 12 and Interest 520, sums Volume 100 + 40 = 140, and gives
            // TicksCount 2.
            Assert.Equal((10, 13, 9, 12, 140, 520, 2), (merged.Open, merged.High, merged.Low, merged.Close, merged.Volume, merged.Interest, merged.TicksCount));
            // The clone is separate: the original still has High 12 and Volume 100.
            Assert.Equal((12.0, 100.0), (bar.High, bar.Volume));
            Assert.Equal(merged.ToString(), RoundTrip(merged, new DataBar()).ToString());
            var placeholder = merged.MakeAdditional(T0.AddMinutes(5), false);
            // With false the placeholder starts Open and High at the source Close 12, with no
            // volume.
            Assert.Equal((T0.AddMinutes(5), 12.0, 12.0, 0.0, true), (placeholder.Date, placeholder.Open, placeholder.High, placeholder.Volume, placeholder.IsAdditional));
        }

        [Fact]
        public void J25_the_first_real_bar_replaces_a_placeholder_and_later_ones_merge()
        {
            var placeholder = (DataBar)new DataBar(T0, 10, 12, 9, 11, 100).MakeAdditional(T0.AddMinutes(1), true).Clone();
            // With true the test expects Low and Close equal to the source Open 10 instead.
            Assert.Equal((10.0, 10.0, 0.0, true), (placeholder.Low, placeholder.Close, placeholder.Volume, placeholder.IsAdditional));

            // The first real bar replaces the placeholder's prices outright (Low becomes 19, not
            // 10) and the second merges in; Date stays at the placeholder's time.
            placeholder.Add(new DataBar(T0.AddMinutes(1), 20, 22, 19, 21, 5, 0, 1));
            placeholder.Add(new DataBar(T0.AddMinutes(1), 21, 23, 20, 20, 5, 0, 2));
            Assert.Equal((20, 23, 19, 20, 10, 2, false), (placeholder.Open, placeholder.High, placeholder.Low, placeholder.Close, placeholder.Volume, placeholder.TicksCount, placeholder.IsAdditional));
            Assert.Equal(T0.AddMinutes(1), placeholder.Date);
        }

        [Fact]
        public void J25_Restore_reads_single_precision_before_the_cache_version()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Older format: the date as 8 bytes of ticks, then seven 4-byte floats, 36 bytes in
            // all; the values are exact in single precision, so they compare equal as doubles.
            w.Write(T0.Ticks);
            foreach (var v in new[] { 10f, 12f, 9f, 11.5f, 10f, 300f, 7f })
                w.Write(v);
            ms.Position = 0;
            var bar = new DataBar();
            bar.Restore(new BinaryReader(ms), BaseBar.CacheVersion - 1);

            Assert.Equal((T0, 10, 12, 9, 11.5, 300, 7), (bar.Date, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, bar.Interest));
            // Position equal to Length shows the older read consumed exactly the 36 bytes written.
            Assert.Equal(ms.Length, ms.Position);
        }

        [Fact]
        public void J25_BidAskBar_takes_quotes_from_bars_that_have_them_and_from_FinInfo()
        {
            var bar = new BidAskBar(T0, 10, 11, 9, 10, 5);
            // A plain DataBar carries no quotes, so Bid and Ask stay at 10 while Volume adds up to
            // 10.
            bar.Add(new DataBar(T0, 10, 12, 9, 11, 5));
            Assert.Equal((10.0, 10.0, 10.0), (bar.Bid, bar.Ask, bar.Volume));
            // A BidAskBar brings its quotes 10.9 and 11.1; Volume becomes 11.
            bar.Add(new BidAskBar(T0, 11, 11, 11, 11, 1) { Bid = 10.9, Ask = 11.1, StepPrice = 2 });
            Assert.Equal((10.9, 11.1, 11.0), (bar.Bid, bar.Ask, bar.Volume));

            var placeholder = (IBar)bar.MakeAdditionalWithNewBidAsk(T0.AddMinutes(1), new FinInfo { Bid = 10.5, AskSize = 3, StepPrice = 9 });
            // The placeholder opens at the last Close 11, takes Bid 10.5 and AskQty 3 from
            // FinInfo, keeps Ask 11.1 where FinInfo sets none, and keeps the bar's StepPrice 2
            // rather than FinInfo's 9.
            Assert.Equal((11.0, 10.5, 11.1, 3.0, 2.0, 0.0, true), (placeholder.Open, placeholder.Bid, placeholder.Ask, placeholder.AskQty, placeholder.StepPrice, placeholder.Volume, placeholder.IsAdditional));
            Assert.Equal((10.9, 11.1), (((IBar)bar.Clone()).Bid, ((IBar)bar.Clone()).Ask));
        }

        [Fact]
        public void J25_wrappers_read_their_source_and_clone_into_plain_bars()
        {
            var source = new DataBar(T0, 10, 12, 9, 11, 100, 500, 7);
            var linked = new LinkedDataBar(source, T0.AddMinutes(3));
            // Changed after wrapping: the linked bar reads its source live, while its Date is the
            // one it was given.
            source.Close = 11.5;
            Assert.Equal((11.5, 100.0, 1), (linked.Close, linked.Volume, linked.TicksCount));
            Assert.Equal((T0.AddMinutes(3), 11.5), (((DataBar)linked.Clone()).Date, ((DataBar)linked.Clone()).Close));
            // Wrappers refuse Add with InvalidOperationException; a clone is the way to get a
            // mergeable DataBar.
            Assert.Throws<InvalidOperationException>(() => linked.Add(source));

            var virtualBar = linked.MakeAdditional(T0.AddMinutes(4), false);
            Assert.Equal((11.5, 500.0, 0), (virtualBar.High, virtualBar.Interest, virtualBar.TicksCount));
            Assert.Throws<InvalidOperationException>(() => virtualBar.Add(source));

            // A one-tick bar with price 50 and volume 3; its placeholder clone has no volume or
            // ticks, while a clone of the tick itself counts one tick of volume 3.
            var tick = new OneTickDataBar(null, T0, 50, 3, 0, 9, TradeDirection.Buy);
            var tickClone = (DataBar)tick.MakeAdditional(T0.AddMinutes(1), true).Clone();
            Assert.Equal((50.0, 0.0, 0, true), (tickClone.Open, tickClone.Volume, tickClone.TicksCount, tickClone.IsAdditional));
            Assert.Equal((1, 3.0), (((DataBar)tick.Clone()).TicksCount, ((DataBar)tick.Clone()).Volume));
        }

        [Fact]
        public void J25_empty_bars_stay_the_same_instances_at_the_ends_of_time()
        {
            // Making a placeholder from either empty bar gives back the same singleton, and a
            // singleton's index cannot be set.
            Assert.Same(EntryEmptyDataBar.Instance, EntryEmptyDataBar.Instance.MakeAdditional(T0, true));
            Assert.Same(ExitEmptyDataBar.Instance, ExitEmptyDataBar.Instance.MakeAdditional(T0, false));
            Assert.Equal((DateTime.MinValue, DateTime.MaxValue), (EntryEmptyDataBar.Instance.Date, ExitEmptyDataBar.Instance.Date));
            Assert.Throws<NotSupportedException>(() => ExitEmptyDataBar.Instance.OriginalFirstIndex = 1);
        }

        [Fact]
        public void J26_Trade_turns_into_bars_and_lots()
        {
            var sber = Security.MakeSecurityStub("SBER");
            sber.LotSize = 10;
            // 437 seconds after 10:00 is 10:07:17, inside the five-minute period that ends at
            // 10:10, the date the bar gets.
            var trade = new Trade { TradeNo = 42, Date = T0.AddSeconds(437), Price = 250.5, Quantity = 25, Security = sber };

            var bar = trade.ToBar(new Interval(5, DataIntervals.MINUTE));
            Assert.Equal((T0.AddMinutes(5), 250.5, 25.0, 1), (bar.Date, bar.Close, bar.Volume, bar.TicksCount));
            Assert.Equal(trade.Date, trade.ToOneTickBar().Date);
            // 25 units at lot size 10 give 2 whole lots.
            Assert.Equal(2, trade.QuantityInLots);
        }

        [Fact]
        public void J26_TradeWithOwner_keeps_its_own_copy_of_the_comment()
        {
            var info = new CommentInfoWithPortfolioId(new CommentInfo("S"), 42, OrderType.Limit);
            var trade = new TradeWithOwner(info) { Id = 7, OrderId = 3, Price = 10, Date = T0 };
            // Changed after construction, yet ToString still shows ".S", so the trade holds its
            // own copy.
            info.Signal = "changed";

            Assert.Equal(new TradeNumber(7), trade.TradeNo);
            Assert.Equal("7:3::10:24-03-04 10:00:00.000:0::42 | .S |ot=Limit|sp=", trade.ToString());
            Assert.False(new TradeWithOwner().Info.IsHasComment());
            // Equality goes by trade number, and a differing Security makes otherwise equal trades
            // unequal.
            Assert.True(trade.Equals(new Trade { TradeNo = 7 }));
            Assert.False(trade.Equals(new Trade { TradeNo = 7, Security = Security.MakeSecurityStub("X") }));
        }

        /// <summary>
        /// Cases: parsed 123 and 124 compare numerically; parsed "5" sorts above text "A"; texts
        /// compare as text; text "123" sorts below parsed 123, so parsing, not the characters,
        /// decides the order. Equal values must also share a hash code.
        /// </summary>
        [Theory]
        [InlineData("123", true, "123", true, 0)]
        [InlineData("123", true, "124", true, -1)]
        [InlineData("5", true, "A", false, 1)]
        [InlineData("B", false, "A", false, 1)]
        [InlineData("123", false, "123", true, -1)]
        public void J26_TradeNumber_parses_and_orders_numbers_before_texts(string a, bool parseA, string b, bool parseB, int sign)
        {
            var x = new TradeNumber(a, parseA);
            var y = new TradeNumber(b, parseB);
            Assert.Equal(sign, x.CompareTo(y));
            Assert.Equal(sign == 0, x == y);
            if (sign == 0)
                Assert.Equal(x.GetHashCode(), y.GetHashCode());
        }

        [Fact]
        public void J26_TradeNumber_conversions_and_emptiness()
        {
            // Implicit conversion from a string does not parse, so the result differs from the
            // number 123.
            TradeNumber fromText = "123";
            Assert.NotEqual(new TradeNumber(123), fromText);
            Assert.Equal(123L, (long)new TradeNumber("123", true));
            // The default value, an empty text and default(TradeNumber) are all empty and equal.
            Assert.True(TradeNumber.Default.IsEmpty && new TradeNumber("", false).IsEmpty && default(TradeNumber) == TradeNumber.Default);
            var noText = new TradeNumber(null, false);
            // A null text still hashes and reads as 0.
            Assert.True(noText.IsEmpty && new HashSet<TradeNumber> { noText }.Contains(noText) && noText.LongValue == 0);
        }

        [Fact]
        public void J26_TradesAggregationList_reads_groups_in_key_order_as_trades_and_as_bars()
        {
            var list = new TradesAggregationList();
            // Price 10 + id and trade number id, so closes 11, 12 and 13 identify the ticks.
            OneTickDataBar Tick(DateTime t, long id) => new OneTickDataBar(null, t, 10 + id, 1, 0, id, TradeDirection.None);
            var day2 = T0.Date.AddDays(1);
            // Groups are added out of date order, and the last one added is empty.
            list.Add(day2, new[] { Tick(day2.AddHours(10), 3) });
            list.Add(T0.Date, new[] { Tick(T0, 1), Tick(T0.AddSeconds(30), 2) });
            list.Add(T0.Date.AddDays(-2), new OneTickDataBar[0]);

            // Enumeration follows the date keys, not the order of Add, and the empty group
            // contributes nothing.
            Assert.Equal(new long[] { 1, 2, 3 }, ((IEnumerable<ITrade>)list).Select(t => t.TradeNo.Number));
            Assert.Equal(3, list.CountFrom(day2));
            Assert.Equal(0, list.CountFrom(T0.Date.AddDays(-1)));
            IReadOnlyList<IDataBar> bars = list;
            Assert.Equal(new[] { 11.0, 12, 13 }, bars.Select(b => b.Close));
            Assert.Equal(13.0, bars[2].Close);
            var minutes = BarUtils.CompressTo(list, Interval.M1, Interval.TICKS, 0);
            // Into one-minute bars the two ticks at 10:00 and 10:00:30 share a bar, and the next
            // day's tick stands alone.
            Assert.Equal(new[] { (T0, 2), (day2.AddHours(10), 1) }, minutes.Select(b => (b.Date, b.TicksCount)));
        }
    }
}
