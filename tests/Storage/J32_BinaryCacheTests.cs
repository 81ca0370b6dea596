/*
 * Tests the binary cache. DataBarCache writes a list of bars to root/folder/id.suffix.bin.gz under
 * a version number and reads it back. A missing file reads as an empty list, and a file newer than
 * the reader's version reads as null. BinaryCache can also store an optional header record, which
 * the loader hands to a callback. When no gzip file exists, a plain .bin file is read instead.
 * Each test uses its own temporary root, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class J32_BinaryCacheTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "j32-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(m_root))
                Directory.Delete(m_root, true);
        }

        /// <summary>
        /// n bars a minute apart from 10:00, with volume 10 × i and interest 7 on each.
        /// </summary>
        private static List<DataBar> Bars(int n) =>
            Enumerable.Range(0, n).Select(i => new DataBar(new DateTime(2024, 3, 4, 10, i, 0), 100 + i, 101 + i, 99 + i, 100.5 + i, 10 * i, 7)).ToList();

        /// <summary>A header record: one string.</summary>
        private sealed class Header : IStorable
        {
            /// <summary>
            /// Starts empty, so the case with no header can be checked against an empty string.
            /// </summary>
            public string Text = "";
            public void Store(BinaryWriter stream) => stream.Write(Text);
            public void Restore(BinaryReader stream, int version) => Text = stream.ReadString();
        }

        [Fact]
        public void J32_DataBarCache_saves_bars_and_loads_them_back()
        {
            var cache = new DataBarCache(m_root, "Candles");
            var bars = Bars(3);
            // Saved under version 2, which the reload below also asks for.
            cache.SaveCached("SBER", "1M", bars, 2);

            Assert.True(File.Exists(Path.Combine(m_root, "Candles", "SBER.1M.bin.gz")));
            var loaded = new DataBarCache(m_root, "Candles").LoadCached("SBER", "1M", 2);
            Assert.Equal(bars.Select(b => (b.Date, b.Open, b.High, b.Low, b.Close, b.Volume, b.Interest)),
                         loaded.Select(b => (b.Date, b.Open, b.High, b.Low, b.Close, b.Volume, b.Interest)));
            // CheckCache returns the loaded list as the same instance.
            Assert.Same(loaded, DataBarCache.CheckCache(loaded));
        }

        [Fact]
        public void J32_LoadCached_gives_empty_for_a_missing_file_and_null_for_a_newer_version()
        {
            var cache = new DataBarCache(m_root, "Candles");
            Assert.Empty(cache.LoadCached("SBER", "1M", 2));

            cache.SaveCached("SBER", "1M", Bars(2), 3);
            // A file saved with version 3 is refused by a reader that accepts version 2, and null
            // comes back. A reader at version 3 gets both bars.
            Assert.Null(cache.LoadCached("SBER", "1M", 2));
            Assert.Equal(2, cache.LoadCached("SBER", "1M", 3).Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J32_Header_flag_is_read_from_its_version_on_with_or_without_a_header(bool withHeader)
        {
            var cache = new BinaryCache<DataBar>(m_root, "Trades");
            // Bars saved under version 11, with a header under version 9 in one case and no header
            // in the other.
            cache.SaveCached("SBER", "day", Bars(3), 11, withHeader ? new Header { Text = "sec" } : null, 9);

            var file = new FileInfo(Path.Combine(m_root, "Trades", "SBER.day.bin.gz"));
            var header = new Header();
            // The header callback fills the Header, so its Text shows whether a header was stored.
            var loaded = cache.LoadCached(file, true, (r, v) => header.Restore(r, v), 11, 9);
            Assert.Equal(3, loaded.Count);
            Assert.Equal(withHeader ? "sec" : "", header.Text);
            // A header that nobody reads cannot be skipped.
            Assert.Equal(withHeader ? null : (int?)3, cache.LoadCached(file, true, (Action<BinaryReader, int>)null, 11, 9)?.Count);
        }

        [Fact]
        public void J32_An_uncompressed_file_is_read_when_no_gzip_file_exists()
        {
            Directory.CreateDirectory(Path.Combine(m_root, "Candles"));
            using (var writer = new BinaryWriter(File.Create(Path.Combine(m_root, "Candles", "SBER.1M.bin"))))
            {
                // The integers and the bar are written by hand without gzip, so the loader must
                // fall back to the plain file.
                writer.Write(2);
                writer.Write(1);
                Bars(1)[0].Store(writer);
            }
            Assert.Equal(100, Assert.Single(new DataBarCache(m_root, "Candles").LoadCached("SBER", "1M", 2)).Open);
        }
    }
}
