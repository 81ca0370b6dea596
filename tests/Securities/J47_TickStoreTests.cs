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
    [Collection("Global")]
    public class J47_TickStoreTests
    {
        internal static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
                Thread.Sleep(10);
            return done();
        }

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
                Assert.Same(data, src.GetSecurityData(sec));

                var trades = new List<ITrade>();
                FinInfo fin = null;
                var queue = new List<(QueueDataOperation, int)>();
                data.Attach((d, f) => fin = f, (d, op, t) => { lock (trades) trades.AddRange(t); }, (d, op, q) => queue.Add((op, q.Count)));

                var t0 = DateTimeUtils.Today.AddMinutes(1);
                var a = data.MakeNewTrade(t0, 100, 1, true);
                var b = data.MakeNewTrade((TradeNumber)50, t0.AddSeconds(10), 101, 2, false, false);
                var c = data.MakeNewTrade(new TradeInfo { TradeNo = 60, Date = t0.AddSeconds(20), Price = 102, Quantity = 3 }, true, false);
                data.AddNewTrades(new[] { a, b, c }, true);
                Assert.True(WaitFor(() => { lock (trades) return trades.Count == 3; }));
                Assert.Equal(TradeDirection.Buy, a.Direction);
                Assert.Same(c, data.LastTrade);

                sec.FinInfo.Bid = 99;
                data.FireFinInfoUpdated();
                Assert.Equal(99, fin.Bid);
                sec.InsertQueueLine(new QueueData(sec, t0, 99, 5, null), true, false);
                data.FireQueueData();
                Assert.Contains((QueueDataOperation.NewBuy, 1), queue);

                var ticks = data.GetBars(null, DateTimeUtils.Today, DateTimeUtils.Today.AddDays(1), Interval.TICKS, 100, null);
                Assert.Equal(new[] { 100d, 101, 102 }, ticks.Select(x => x.Close));

                List<IDataBar> loaded = null;
                var minutes = data.GetBars(null, DateTimeUtils.Today, DateTimeUtils.Today.AddDays(1), Interval.M1, 100, (d, bars) => loaded = bars);
                Assert.True(WaitFor(() => loaded != null));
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
            private readonly string m_name = "H8Hist" + Guid.NewGuid().ToString("N").Substring(0, 8);

            public Store()
            {
                Source = new J45_SecurityCollectionTests.Source(m_name, AppPath.LocalDataFolder);
                Source.Initialize();
                Source.AddSecurity("GAZP", 2);
                Source.Connect();
                Sec = (SecurityHelper)Source.GetSecurityById("GAZP");
            }

            public SecDataWithTicksLoader Data => (SecDataWithTicksLoader)Source.GetSecurityData(Sec);

            public void Dispose()
            {
                Source.Disconnect();
                Source.Dispose();
                foreach (var dir in Directory.GetDirectories(AppPath.LocalDataFolder, m_name + "*"))
                    Directory.Delete(dir, true);
            }
        }

        private static List<TradeInfo> Day(DateTime day, long firstNo, params double[] prices) =>
            prices.Select((p, i) => new TradeInfo { TradeNo = firstNo + i, Date = day.AddHours(10).AddMinutes(i), Price = p, Quantity = 1 }).ToList();

        [Fact]
        public void J47_GetTrades_ReadsCachedDays_AlsoForAnOpenEndedRangeWithNoTradesToday()
        {
            using var store = new Store();
            var today = DateTimeUtils.Today;
            var history = Day(today.AddDays(-2), 1, 10, 11).Concat(Day(today.AddDays(-1), 3, 12, 13, 14)).ToList();
            Assert.Equal(5, store.Data.MakeHistoryTrades(history).Count);
            store.Source.Disconnect(); // the trades cache is written on disconnect
            store.Source.Connect();

            Assert.Equal(new[] { 12d, 13, 14 }, store.Data.GetTrades(today.AddDays(-1), today.AddDays(-1).AddHours(23)).Select(t => t.Price));
            Assert.Equal(new[] { 10d, 11, 12, 13, 14 }, store.Data.GetTrades(today.AddDays(-2), DateTime.MaxValue).Select(t => t.Price));
        }
    }
}
