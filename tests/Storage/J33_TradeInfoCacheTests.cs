/*
 * Tests TradeInfoCache, which keeps each security's trades as one gzip file per day under its own
 * folder. Preload returns a list the cache holds, and callers append to it. Nothing is written
 * until MarkAsModified is called, and FlushAndClear then writes one file per day found in the
 * list. With false, the last day stays in the list. Further tests cover a day file from a newer
 * version, which preloads as empty, and the restore of a version 3 trade record. The tests belong
 * to the Global collection because Preload reads the application clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>Global: Preload reads the application clock.</summary>
    [Collection("Global")]
    public class J33_TradeInfoCacheTests : IDisposable
    {
        /// <summary>
        /// A fixed day, so the file name asserted below does not change.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 3, 4);
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "j33-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(m_root))
                Directory.Delete(m_root, true);
        }

        /// <summary>
        /// The trade place can be left null to check that saving works without one.
        /// </summary>
        private static Security Sec(bool withPlace = true) => new Security
        {
            Id = "SBER", Name = "SBER", Currency = "RUB", Tick = 0.01, Decimals = 2,
            TradePlace = withPlace ? new TradePlace("DS", "TQBR", "TQBR", true) : null
        };

        private static TradeInfo Trade(long no, DateTime time, double price) =>
            new TradeInfo { TradeNo = no, Date = time, Price = price, Quantity = 10, Direction = TradeDirection.Buy };

        /// <summary>
        /// The cache folder "AllTrades" is placed under the temporary root.
        /// </summary>
        private TradeInfoCache NewCache() => new TradeInfoCache("AllTrades", m_root);

        /// <summary>Preloads the day, adds the trades as the security data does, and flushes.</summary>
        private void SaveThrough(TradeInfoCache cache, Security sec, params TradeInfo[] trades)
        {
            cache.Preload(sec.Id, Day, true, false, sec).AddRange(trades);
            cache.MarkAsModified();
            // The true flush here writes the day and leaves nothing held, so a new cache must read
            // the file.
            cache.FlushAndClear(true);
        }

        [Fact]
        public void J33_TradeInfoCache_saves_a_day_and_preloads_it_back_from_its_own_folder()
        {
            var cache = NewCache();
            SaveThrough(cache, Sec(), Trade(1, Day.AddHours(10), 250.5), Trade(2, Day.AddHours(11), 251));

            // The file name carries the month, day and year: SBER.03.04.2024 for 4 March 2024.
            Assert.True(File.Exists(Path.Combine(m_root, "AllTrades", "SBER.03.04.2024.bin.gz")));
            var loaded = NewCache().Preload("SBER", Day, false, false, null);
            Assert.Equal(new[] { (1L, 250.5), (2L, 251.0) }, loaded.Select(t => (t.TradeNo.Number, t.Price)));
            Assert.Equal(Day.AddHours(11), loaded[1].Date);
            // A clone keeps the trade's date when read through IDataBar.
            Assert.Equal(Day.AddHours(11), ((IDataBar)loaded[1].Clone()).Date);
        }

        [Fact]
        public void J33_A_security_without_trade_place_is_saved_too()
        {
            SaveThrough(NewCache(), Sec(withPlace: false), Trade(1, Day.AddHours(10), 250.5));
            Assert.Single(NewCache().LoadValuesForDate("SBER", Day));
        }

        [Fact]
        public void J33_Flush_splits_a_list_spanning_two_days_and_keeps_the_last_in_memory()
        {
            var cache = NewCache();
            var list = cache.Preload("SBER", Day, false, false, Sec());
            // Trade 1 is added twice on the first day and trade 2 on the next day.
            list.AddRange(new[] { Trade(1, Day.AddHours(10), 1), Trade(1, Day.AddHours(10), 1), Trade(2, Day.AddDays(1).AddHours(10), 2) });
            cache.MarkAsModified();
            cache.FlushAndClear(false);

            // The false flush leaves only the last day's trade in the held list.
            Assert.Equal(new[] { 2L }, list.Select(t => t.TradeNo.Number));
            // The first day's file holds trade 1 once, though it was added twice.
            Assert.Equal(new[] { 1L }, NewCache().LoadValuesForDate("SBER", Day).Select(t => t.TradeNo.Number));
            Assert.Equal(new[] { 2L }, NewCache().LoadValuesForDate("SBER", Day.AddDays(1)).Select(t => t.TradeNo.Number));
        }

        [Fact]
        public void J33_A_day_loaded_from_the_held_list_keeps_its_trades_when_a_flush_splits_that_list()
        {
            // Uses the real current day here, not the fixed one.
            var today = DateTime.Today;
            var first = NewCache();
            first.Preload("SBER", today, false, false, Sec()).Add(Trade(1, today.AddHours(10), 1));
            first.MarkAsModified();
            first.FlushAndClear(true);
            var cache = NewCache();
            cache.Preload("SBER", today, false, false, Sec()).Add(Trade(2, today.AddDays(1).AddHours(10), 2));

            var day = cache.LoadValuesForDate("SBER", today);
            cache.MarkAsModified();
            cache.FlushAndClear(false);

            // The list loaded for today holds both trades, and it keeps them after the flush
            // splits the held list by day.
            Assert.Equal(new[] { 1L, 2L }, day.Select(t => t.TradeNo.Number));
        }

        [Fact]
        public void J33_Nothing_is_written_until_marked_as_modified()
        {
            var cache = NewCache();
            cache.Preload("SBER", Day, false, false, Sec()).Add(Trade(1, Day.AddHours(10), 1));
            cache.FlushAndClear(false);
            // Without MarkAsModified, the flush does not even create the folder.
            Assert.False(Directory.Exists(Path.Combine(m_root, "AllTrades")));
        }

        [Fact]
        public void J33_A_day_file_of_a_newer_version_preloads_as_no_trades()
        {
            // Writes a day file with a version one above TradeInfoCache.CurrentVersion, straight
            // through BinaryCache.
            new BinaryCache<TradeInfo>(m_root, "AllTrades").SaveCached("SBER", "03.04.2024", new List<TradeInfo> { Trade(1, Day.AddHours(10), 1) }, TradeInfoCache.CurrentVersion + 1);
            Assert.Empty(NewCache().Preload("SBER", Day, true, false, Sec()));
        }

        [Fact]
        public void J33_A_version_3_trade_is_restored_with_quote_defaults()
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                // Int32 number, date, then singles: price, quantity, a direction byte, interest, bid, ask.
                w.Write(7); w.Write(Day.Ticks); w.Write(2.5f); w.Write(3f); w.Write((byte)TradeDirection.Sell); w.Write(4f); w.Write(0f); w.Write(2.75f);
            }
            stream.Position = 0;
            var t = new TradeInfo();
            t.Restore(new BinaryReader(stream), 3);
            Assert.Equal((7L, Day, 2.5, 3.0, TradeDirection.Sell, 4.0), (t.TradeNo.Number, t.Date, t.Price, t.Quantity, t.Direction, t.OpenInterest));
            // The zero bid written in the record comes back as the trade price of 2.5. The ask
            // keeps 2.75, and the step price and volatility default to 1.
            Assert.Equal((2.5, 2.75, 1.0, 1.0), (t.BidPrice, t.AskPrice, t.StepPrice, t.Volatility));
        }
    }
}
