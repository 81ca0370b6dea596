/*
 * Exercises SecDataWithTicksLoader, the per-security trade store a data source hands out. It
 * builds trades through the MakeNewTrade overloads, passes trades, FinInfo and order-book changes
 * to attached handlers, and keeps past days in a trade cache that is written on disconnect. From
 * the stored trades it builds tick, tick-count, volume and minute bars. The Store helper opens a
 * source in the local data folder under a random name and deletes the matching folders on Dispose.
 * Tests seed history with MakeHistoryTrades, then disconnect and reconnect so that later reads
 * come from the cache files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BraneTro.DataSource;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel with each other.
    /// </summary>
    [Collection("Global")]
    public class J47_TickStoreTests
    {
        [Fact]
        public void J47_TicksLoaderOfTheDataSource_StoresTradesFiresEventsAndMakesBars()
        {
            var folder = J45_SecurityCollectionTests.NewFolder();
            try
            {
                using var src = new J45_SecurityCollectionTests.Source("H8Ticks", folder);
                Assert.True(src.Initialize());
                src.AddSecurity("GAZP", 2);
                src.Connect();
                var sec = (SecurityHelper)src.GetSecurityById("GAZP");
                var data = Assert.IsType<SecDataWithTicksLoader>(src.GetSecurityData(sec));
                // Repeated calls for the same security return the same data object.
                Assert.Same(data, src.GetSecurityData(sec));

                var trades = new List<ITrade>();
                FinInfo fin = null;
                var queue = new List<(QueueDataOperation, int)>();
                // Attach takes a FinInfo handler, a trade handler and a queue handler. Trades are
                // awaited with Wait.Until, so the handler may run on another thread, and the list
                // is locked on both sides.
                data.Attach((d, f) => fin = f, (d, op, t) => { lock (trades) trades.AddRange(t); }, (d, op, q) => queue.Add((op, q.Count)));

                var t0 = DateTimeUtils.Today.AddMinutes(1);
                // The three overloads take: a time, price, quantity and buy flag; an explicit
                // trade number with a time; or a whole TradeInfo.
                var a = data.MakeNewTrade(t0, 100, 1, true);
                var b = data.MakeNewTrade((TradeNumber)50, t0.AddSeconds(10), 101, 2, false, false);
                var c = data.MakeNewTrade(new TradeInfo { TradeNo = 60, Date = t0.AddSeconds(20), Price = 102, Quantity = 3 }, true, false);
                data.AddNewTrades(new[] { a, b, c }, true);
                Assert.True(Wait.Until(() => { lock (trades) return trades.Count == 3; }));
                // The true flag passed to MakeNewTrade becomes a Buy direction.
                Assert.Equal(TradeDirection.Buy, a.Direction);
                Assert.Same(c, data.LastTrade);

                // FireFinInfoUpdated sends the security's FinInfo to the handler, so the bid of 99
                // set here is what the handler sees.
                sec.FinInfo.Bid = 99;
                data.FireFinInfoUpdated();
                Assert.Equal(99, fin.Bid);
                sec.InsertQueueLine(new QueueData(sec, t0, 99, 5, null), true, false);
                // After one buy line is inserted, the snapshot reports NewBuy with a count of 1.
                data.FireQueueData();
                Assert.Contains((QueueDataOperation.NewBuy, 1), queue);

                // Tick bars requested with no callback come back at once, one per trade.
                var ticks = data.GetBars(null, DateTimeUtils.Today, DateTimeUtils.Today.AddDays(1), Interval.TICKS, 100, null);
                Assert.Equal(new[] { 100d, 101, 102 }, ticks.Select(x => x.Close));

                List<IDataBar> loaded = null;
                // All three trades fall inside the same minute (t0, t0 + 10 s and t0 + 20 s). The
                // callback therefore gets one bar: open 100, close 102, volume 1 + 2 + 3 = 6.
                var minutes = data.GetBars(null, DateTimeUtils.Today, DateTimeUtils.Today.AddDays(1), Interval.M1, 100, (d, bars) => loaded = bars);
                Assert.True(Wait.Until(() => loaded != null));
                var bar = Assert.Single(loaded);
                Assert.Equal((t0, 100d, 102d, 6d), (bar.Date, bar.Open, bar.Close, bar.Volume));
                src.Disconnect();
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>A source whose trade files sit where TradeInfoCache reads them (the local data folder), under a name of its own.</summary>
        private sealed class Store : IDisposable
        {
            public readonly J45_SecurityCollectionTests.Source Source;
            public readonly SecurityHelper Sec;
            /// <summary>
            /// The eight hex characters from a new Guid give each Store its own folders in the
            /// shared local data folder.
            /// </summary>
            private readonly string m_name = "H8Hist" + Guid.NewGuid().ToString("N").Substring(0, 8);

            public Store()
            {
                Source = new J45_SecurityCollectionTests.Source(m_name, AppPath.LocalDataFolder);
                Source.Initialize();
                Source.AddSecurity("GAZP", 2);
                Source.Connect();
                Sec = (SecurityHelper)Source.GetSecurityById("GAZP");
            }

            /// <summary>
            /// Looks the data up again on each use, so the object from the current connection is
            /// returned after a reconnect.
            /// </summary>
            public SecDataWithTicksLoader Data => (SecDataWithTicksLoader)Source.GetSecurityData(Sec);

            public void Dispose()
            {
                Source.Disconnect();
                Source.Dispose();
                // Deletes every folder whose name starts with the store's name.
                foreach (var dir in Directory.GetDirectories(AppPath.LocalDataFolder, m_name + "*"))
                    Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Numbers the trades from firstNo and spaces them one minute apart from 10:00, each with
        /// quantity 1. For example, Day(d, 3, 12, 13, 14) gives trades 3, 4 and 5 at 10:00, 10:01
        /// and 10:02.
        /// </summary>
        private static List<TradeInfo> Day(DateTime day, long firstNo, params double[] prices) =>
            prices.Select((p, i) => new TradeInfo { TradeNo = firstNo + i, Date = day.AddHours(10).AddMinutes(i), Price = p, Quantity = 1 }).ToList();

        [Fact]
        public void J47_GetTrades_ReadsCachedDays_AlsoForAnOpenEndedRangeWithNoTradesToday()
        {
            using var store = new Store();
            var today = DateTimeUtils.Today;
            var history = Day(today.AddDays(-2), 1, 10, 11).Concat(Day(today.AddDays(-1), 3, 12, 13, 14)).ToList();
            // Five trades over the two days before today, all accepted.
            Assert.Equal(5, store.Data.MakeHistoryTrades(history).Count);
            store.Source.Disconnect(); // the trades cache is written on disconnect
            // After the reconnect, the trades are read back from the written cache files.
            store.Source.Connect();

            // A range closed within yesterday returns only yesterday's three trades.
            Assert.Equal(new[] { 12d, 13, 14 }, store.Data.GetTrades(today.AddDays(-1), today.AddDays(-1).AddHours(23)).Select(t => t.Price));
            // An open end of DateTime.MaxValue, with no trades today, still returns both cached
            // days in order.
            Assert.Equal(new[] { 10d, 11, 12, 13, 14 }, store.Data.GetTrades(today.AddDays(-2), DateTime.MaxValue).Select(t => t.Price));
        }

        [Fact]
        public void J47_MakeHistoryTrades_KeepsCachedTradesWithIdsAboveTheBatch()
        {
            using var store = new Store();
            var t = DateTimeUtils.Today.AddHours(10);
            // Each id sets both the minute offset and the price, so the asserted prices are the
            // surviving ids.
            List<TradeInfo> Batch(params long[] ids) => ids.Select(id => new TradeInfo { TradeNo = id, Date = t.AddMinutes(id), Price = id, Quantity = 1 }).ToList();
            store.Data.MakeHistoryTrades(Batch(20, 30));
            store.Data.MakeHistoryTrades(Batch(12, 13)); // below the first cached trade
            store.Data.MakeHistoryTrades(Batch(14, 15)); // below a cached trade in the middle
            store.Data.MakeHistoryTrades(Batch(25, 26)); // below the last cached trade
            store.Data.MakeHistoryTrades(Batch(13, 14)); // an overlap is still replaced
            // Trace: 20, 30; then 12, 13, 20, 30; then 14 and 15 are added; then 25 and 26. The
            // last batch, 13 and 14, replaces the same ids while 12, 15 and everything above
            // survive.
            Assert.Equal(new[] { 12d, 13, 14, 15, 20, 25, 26, 30 }, store.Data.GetTrades(t, t.AddHours(1), 0).Select(x => x.Price));
        }

        [Fact]
        public void J47_MakeNewTrade_DuplicateUpdateInsertClearOldAndFinInfoFill()
        {
            using var store = new Store();
            var data = store.Data;
            var t = DateTimeUtils.Today.AddMinutes(5);
            store.Sec.FinInfo.Ask = 105;
            store.Sec.FinInfo.OpenInterest = 7;
            var first = data.MakeNewTrade((TradeNumber)10, t, 100, 1, true, false);
            // The new trade takes the ask of 105 and the open interest of 7 from FinInfo. The
            // unset bid stays 0 and the step price is 1.
            Assert.Equal((105d, 0d, 1d, 7d), (first.As<TradeInfo>().AskPrice, first.As<TradeInfo>().BidPrice, first.As<TradeInfo>().StepPrice, first.OpenInterest));
            Assert.Same(first, data.MakeNewTrade((TradeNumber)10, t, 100, 1, true, false)); // same id, price and size: kept

            // Same id but a new price, so the trade is replaced. It gets the given bid of 99 and
            // keeps the ask of 105 from FinInfo.
            var updated = data.MakeNewTrade(new TradeInfo { TradeNo = 10, Date = t, Price = 100.5, Quantity = 1, BidPrice = 99 }, true, false);
            // A null direction is accepted.
            data.MakeNewTrade((TradeNumber)12, t.AddSeconds(2), 101, 1, null, false);
            data.MakeNewTrade(new TradeInfo { TradeNo = 11, Date = t.AddSeconds(1), Price = 102, Quantity = 1 }, true, false); // an earlier id goes in front
            data.MakeNewTrade(new TradeInfo { TradeNo = 9, Date = t.AddSeconds(-1), Price = 103, Quantity = 1 }, false, false); // by time without ids
            // Ordered by id and time: 103 (id 9, one second earlier), 100.5 (id 10), 102 (id 11),
            // 101 (id 12).
            Assert.Equal(new[] { 103d, 100.5, 102, 101 }, data.GetTrades(t.AddMinutes(-1), t.AddMinutes(1), 0).Select(x => x.Price));
            Assert.Equal((105d, 99d), (updated.As<TradeInfo>().AskPrice, updated.As<TradeInfo>().BidPrice));

            data.MakeNewTrade(new TradeInfo { TradeNo = 11, Date = t.AddSeconds(1), Price = 104, Quantity = 1 }, true, true); // clearOld drops the rest
            // Id 12 at 101 is gone and id 11 now holds 104.
            Assert.Equal(new[] { 103d, 100.5, 104 }, data.GetTrades(t.AddMinutes(-1), t.AddMinutes(1), 0).Select(x => x.Price));
        }

        [Fact]
        public void J47_Subscribers_LateFinInfoReplayQueueSnapshotDetachAndDisconnectClear()
        {
            using var store = new Store();
            var data = store.Data;
            var ops = new List<(QueueDataOperation Op, int Count)>();
            // A null list is recorded as -1, so a Clear carrying no list can be told apart from an
            // empty side.
            NetQueueDelegate onQueue = (d, op, q) => ops.Add((op, q?.Count ?? -1));
            FinInfo fin = null;
            NewFinInfoDelegate onFin = (d, f) => fin = f;

            data.FireFinInfoUpdated(); // nobody listens yet
            store.Sec.InsertQueueLine(new QueueData(store.Sec, DateTime.Now, 100, 1, null), true, false);
            // Attaching replays the current FinInfo and a snapshot of both sides: one buy line and
            // an empty sell side.
            data.Attach(onFin, null, onQueue);
            Assert.Same(store.Sec.FinInfo, fin);
            Assert.Equal(new[] { (QueueDataOperation.NewBuy, 1), (QueueDataOperation.NewSell, 0) }, ops);

            var trades = 0;
            BlockTradeDelegate onTrades = (d, op, t) => trades += t.Count();
            data.Attach(null, onTrades, null);
            Assert.True(data.HasTradesSubscribers);
            // The null queue handler leaves onQueue attached, which is why the Clear below is
            // still seen.
            data.Detach(onFin, onTrades, null);
            Assert.False(data.HasTradesSubscribers || data.HasFinInfoSubscribers);
            // This trade is added after the trade handler is detached, so it is not counted.
            data.AddNewTrades(new[] { data.MakeNewTrade(DateTimeUtils.Today.AddMinutes(1), 1, 1, null) }, true);

            ops.Clear();
            // Disconnect empties the book and sends a single Clear with no list.
            store.Source.Disconnect();
            Assert.Empty(store.Sec.BuyData);
            Assert.Equal(new[] { (QueueDataOperation.Clear, -1) }, ops);
            Assert.Equal(0, trades);
        }

        [Fact]
        public void J47_GetBars_TickCountAndVolumeBars_QuickTodayThenWholeRangeInTheBackground()
        {
            using var store = new Store();
            var today = DateTimeUtils.Today;
            // Yesterday's trades are cached through a reconnect, then four trades are made today
            // at minutes 20 to 23, each with quantity 2.
            store.Data.MakeHistoryTrades(Day(today.AddDays(-1), 1, 10, 11, 12));
            store.Source.Disconnect();
            store.Source.Connect();
            var data = store.Data;
            foreach (var p in new[] { 20d, 21, 22, 23 })
                data.MakeNewTrade(today.AddMinutes(p), p, 2, true);

            // Bars of two ticks split the four trades into two bars of two ticks each.
            Assert.Equal(new[] { 2d, 2 }, data.GetBars(null, today, DateTime.MaxValue, new Interval(2, DataIntervals.TICK), 10, null).Select(b => (double)b.TicksCount));
            // Volume bars of 4 take two trades of quantity 2 each, which gives two bars of volume
            // 4.
            Assert.Equal(new[] { 4d, 4 }, data.GetBars(null, today, DateTime.MaxValue, new Interval(4, DataIntervals.VOLUME), 10, null).Select(b => b.Volume));

            List<IDataBar> all = null;
            // A range that starts yesterday returns today's bars at once. The callback later
            // delivers the whole range, starting with yesterday's 10, 11 and 12.
            var quick = data.GetBars(null, today.AddDays(-1), DateTime.MaxValue, Interval.TICKS, 100, (d, bars) => all = bars);
            Assert.Equal(new[] { 20d, 21, 22, 23 }, quick.Select(b => b.Close));
            Assert.True(Wait.Until(() => all != null));
            Assert.Equal(new[] { 10d, 11, 12, 20, 21, 22, 23 }, all.Select(b => b.Close));
        }
    }
}
