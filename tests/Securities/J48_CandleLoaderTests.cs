/*
 * Tests BaseRussianCandleLoader through a small Loader subclass. The subclass records each
 * historic-data request and answers it from an in-memory list of server bars. The tests cover: a
 * first request that returns an empty slice and fills the cache through the callback, slices
 * served from the cache, the cache file written on disconnect and read by a new loader, reset
 * requests timed by the application clock, and skipping a candle outside the session. They also
 * cover backward paging, conversion from five to fifteen minutes, ClearCache, and candles built
 * from cached trades by the ticks loader. Each test gets its own temporary folder, which Dispose
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J48_CandleLoaderTests : IDisposable
    {
        private readonly string m_folder = J45_SecurityCollectionTests.NewFolder();
        /// <summary>
        /// Set by Connected, so Dispose can release the source a test opened.
        /// </summary>
        private J45_SecurityCollectionTests.Source m_src;

        private SecDataHelper Connected(string id)
        {
            m_src = new J45_SecurityCollectionTests.Source("H8Candle", m_folder);
            m_src.Initialize();
            m_src.AddSecurity(id, 1);
            m_src.Connect();
            // The security data is cast to SecDataHelper so a Loader can be built on it.
            return (SecDataHelper)m_src.GetSecurityData(m_src.GetSecurityById(id));
        }

        public void Dispose()
        {
            // The null check covers tests that open their own source and never call Connected.
            m_src?.Dispose();
            Directory.Delete(m_folder, true);
        }

        /// <summary>The smallest loader a plug-in author writes: it answers each request from its own server bars.</summary>
        public sealed class Loader : BaseRussianCandleLoader
        {
            /// <summary>
            /// Bars the fake server can return, searched on each request.
            /// </summary>
            public readonly List<DataBar> Server = new();
            /// <summary>
            /// One entry per request in arrival order, so tests can check the range, count and
            /// reset flag of each.
            /// </summary>
            public readonly List<(DateTime To, DateTime From, int Count, bool Reset)> Requests = new();

            /// <summary>
            /// When false, requests are recorded but never answered, which leaves the loader's task
            /// pending.
            /// </summary>
            public bool Answer = true;

            public Loader(SecDataHelper secData, Interval interval) : base(secData, interval, true) { }

            /// <summary>
            /// Cache folder name; the first test finds the saved file under H8Candles.
            /// </summary>
            protected override string CacheName => "H8Candles";
            protected override string WritableName => m_secData.Security.Id;

            protected override void SendHistoricDataCommand(DateTime dateTo, DateTime dateFrom, int count, bool reset)
            {
                base.SendHistoricDataCommand(dateTo, dateFrom, count, reset);
                m_isStopLoading = false;
                Requests.Add((dateTo, dateFrom, count, reset));
                if (!Answer)
                    return;
                // Returns the last count bars at or before dateTo. It tells HandleCandles whether
                // the page came back full and whether the server had fewer bars than asked.
                var bars = Server.Where(b => b.Date <= dateTo).TakeLast(count).ToList();
                HandleCandles(bars, bars.Count == count, bars.Count < count, true);
            }
        }

        /// <summary>
        /// Builds count bars spaced by interval.Shift, with prices rising by 1 per bar and volume
        /// 10. For example, bar 2 opens at 102, has a high of 103 and a low of 101, and closes at
        /// 102.5.
        /// </summary>
        internal static List<DataBar> Bars(DateTime first, Interval interval, int count) =>
            Enumerable.Range(0, count).Select(i => new DataBar(first.Add(interval.Shift * i), 100 + i, 101 + i, 99 + i, 100.5 + i, 10)).ToList();

        [Fact]
        public void J48_Loader_ReturnsTheCachedSliceAndCallsBackWithLoadedBars_CacheFileReadBack()
        {
            var folder = J45_SecurityCollectionTests.NewFolder();
            try
            {
                using var src = new J45_SecurityCollectionTests.Source("H8Candle", folder);
                src.Initialize();
                src.AddSecurity("LKOH", 1);
                src.Connect();
                var data = (SecDataHelper)src.GetSecurityData(src.GetSecurityById("LKOH"));
                var m5 = new Interval(5, DataIntervals.MINUTE);
                var day = DateTimeUtils.Today.AddDays(-1);
                var loader = new Loader(data, m5);
                // Twelve five-minute bars from 10:00 to 10:55 yesterday.
                loader.Server.AddRange(Bars(day.AddHours(10), m5, 12));

                List<IDataBar> loaded = null;
                var first = loader.GetBars(day.AddHours(11), day.AddHours(10), m5, null, (d, bars) => loaded = bars);
                // With an empty cache, nothing comes back at once. A single reset request covers
                // 10:00 to 11:00, and the callback receives all 12 bars.
                Assert.Empty(first);
                Assert.Equal((day.AddHours(11), day.AddHours(10), true), (loader.Requests[0].To, loader.Requests[0].From, loader.Requests[0].Reset));
                Assert.Equal(12, loaded.Count);

                var again = loader.GetBars(day.AddHours(10).AddMinutes(55), day.AddHours(10).AddMinutes(30), m5, null, null);
                Assert.Equal(day.AddHours(10).AddMinutes(30), again[0].Date);
                // From 10:30 to 10:55 at five minutes there are six bars. They come from the cache
                // without another request.
                Assert.Equal(6, again.Count);
                Assert.Single(loader.Requests);

                src.Disconnect(); // a pending deferred save is written at once
                Assert.Single(Directory.GetFiles(Path.Combine(folder, "H8Candles")));
                // A new loader with no bars in memory reads the saved file and returns the same
                // dates and closes.
                var reread = new Loader(data, m5).GetBars(day.AddHours(11), day.AddHours(10), m5, null, null);
                Assert.Equal(loader.Server.Select(b => (b.Date, b.Close)), reread.Select(b => (b.Date, b.Close)));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void J48_ResetThrottle_RunsOnTheApplicationClock()
        {
            try
            {
                var day = new DateTime(2020, 3, 16);
                // The application clock is set to noon on a fixed past day.
                DateTimeUtils.Today = day.AddHours(12); // a history replay: the application clock runs behind the real one
                var m5 = new Interval(5, DataIntervals.MINUTE);
                var loader = new Loader(Connected("SBER"), m5);
                loader.Server.AddRange(Bars(day.AddHours(10), m5, 12));
                loader.GetBars(day.AddHours(11), day.AddHours(10), m5, null, null);

                // Moves the application clock on by an hour with no real time passing. The second
                // request below still counts as a fresh reset, which shows the throttle follows
                // DateTimeUtils.Today.
                DateTimeUtils.Today = day.AddHours(13); // an hour later on the application clock
                // The server now has 12 + 24 = 36 bars, from 10:00 to 12:55.
                loader.Server.AddRange(Bars(day.AddHours(11), m5, 24));
                var bars = loader.GetBars(day.AddHours(13), day.AddHours(10), m5, null, null);
                Assert.Equal(2, loader.Requests.Count);
                Assert.True(loader.Requests[1].Reset);
                // Once answered, all 36 bars are served from the cache.
                Assert.Equal(36, loader.GetBars(day.AddHours(13), day.AddHours(10), m5, null, null).Count);
            }
            finally
            {
                // Clears the two private static fields behind the clock override, so the fixed day
                // does not carry into other tests.
                typeof(DateTimeUtils).GetField("s_today", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                typeof(DateTimeUtils).GetField("s_shift", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, TimeSpan.Zero);
            }
        }

        [Fact]
        public void J48_HandleCandle_OutOfSessionBarOnAnEmptyCacheWithAPendingTask_IsSkipped()
        {
            var day = DateTimeUtils.Today.AddDays(-1);
            var m5 = new Interval(5, DataIntervals.MINUTE);
            // Answer is false, so the request for 8:00 to 11:00 stays pending and candles are fed
            // in by hand.
            var loader = new Loader(Connected("SBER"), m5) { Answer = false };
            List<IDataBar> loaded = null;
            loader.GetBars(day.AddHours(11), day.AddHours(8), m5, null, (d, bars) => loaded = bars);

            // This candle is at 9:00, outside the session, with nothing cached yet. It is skipped,
            // and the callback does not fire.
            loader.HandleCandle(Bars(day.AddHours(9), m5, 1)[0], true, true, false);
            Assert.Null(loaded);
            // A 10:00 candle is accepted and completes the pending request with that one bar.
            loader.HandleCandle(Bars(day.AddHours(10), m5, 1)[0], true, true, false);
            Assert.Equal(day.AddHours(10), Assert.Single(loaded).Date);
        }

        [Fact]
        public void J48_HistoryIsPagedBackToTheStart_ThenConvertedAndReloadedAfterClearCache()
        {
            var day = DateTimeUtils.Today.AddDays(-1);
            var m5 = new Interval(5, DataIntervals.MINUTE);
            var loader = new Loader(Connected("SBER"), m5);
            m_src.ConnectionState = DSConnectionState.Ready; // follow-up pages are asked only of a ready source
            // Two hundred bars from midnight, ending at 16:35.
            loader.Server.AddRange(Bars(day, m5, 200));
            List<IDataBar> loaded = null;
            loader.GetBars(day.AddHours(17), day, m5, null, (d, bars) => loaded = bars);
            Assert.Equal(200, loaded.Count);
            // The second request pages backward from an earlier end time without a reset, and the
            // callback still ends with all 200 bars.
            Assert.Equal((day.AddHours(6).AddMinutes(10), 22, false), (loader.Requests[1].To, loader.Requests[1].Count, loader.Requests[1].Reset));

            // Fifteen-minute bars are built from the cached five-minute ones. The first merges
            // bars 0 to 2: open 100, close 102.5, volume 3 × 10 = 30.
            var m15 = loader.GetBars(day.AddHours(1), day, new Interval(15, DataIntervals.MINUTE), null, null);
            Assert.Equal(new[] { day, day.AddMinutes(15), day.AddMinutes(30), day.AddMinutes(45), day.AddMinutes(60) }, m15.Select(b => b.Date));
            Assert.Equal((100d, 102.5, 30d), (m15[0].Open, m15[0].Close, m15[0].Volume));

            // Drops the cached bars from 16:00 on, which is the eight bars from 16:00 to 16:35.
            // That leaves 200 − 8 = 192.
            loader.ClearCache(day.AddHours(16));
            var requests = loader.Requests.Count;
            Assert.Equal(192, loader.GetBars(day.AddHours(17), day, m5, null, null).Count); // the slice at once; the tail comes after
            // Refilling the cleared tail starts with a new reset request up to 17:00.
            Assert.Equal((day.AddHours(17), true), (loader.Requests[requests].To, loader.Requests[requests].Reset));
            Assert.Equal(200, loader.GetBars(day.AddHours(17), day, m5, null, null).Count);
        }

        [Fact]
        public void J48_TicksLoader_RoundsTheIntervalAndBuildsCandlesFromCachedTrades()
        {
            var data = (SecDataWithTicksLoader)Connected("GAZP");
            var day = DateTimeUtils.Today.AddDays(-1);
            // Trades at minutes 1, 20, 50 and 80 yesterday, with each price equal to its minute.
            // The reconnect below makes them come from the cache.
            data.MakeHistoryTrades(new[] { 1, 20, 50, 80 }.Select(m => new TradeInfo { TradeNo = m, Date = day.AddMinutes(m), Price = m, Quantity = 1 }).ToList());
            m_src.Disconnect();
            m_src.Connect();

            List<IDataBar> loaded = null;
            data.GetBars(null, day, day.AddDays(1), new Interval(45, DataIntervals.MINUTE), 100, (d, bars) => loaded = bars);
            Assert.True(Wait.Until(() => loaded != null));
            // A 45-minute request gives bars at 0:00 and 0:45. Trades 1 and 20 go in the first bar
            // and trades 50 and 80 in the second.
            Assert.Equal(new[] { (day, 1d, 20d), (day.AddMinutes(45), 50d, 80d) }, loaded.Select(b => (b.Date, b.Open, b.Close)));

            // Clears the temporary 15-minute bars from 0:30 on. Only the 0:00 bar (trade 1) and
            // the 0:15 bar (trade 20) remain.
            data.ClearTempData(new Interval(15, DataIntervals.MINUTE), day.AddMinutes(30));
            var cached = data.GetBars(null, day, day.AddDays(1), new Interval(15, DataIntervals.MINUTE), 100, null);
            Assert.Equal(new[] { day, day.AddMinutes(15) }, cached.Select(b => b.Date));
        }
    }
}
