/*
 * Exercises the XML-file caches of orders, trades and transactions in a temporary folder. Values
 * go in through BeginUpdate and EndUpdate, are written with Save, and are read back by a fresh
 * cache's Load. The transaction tests also check the numbered backups that Save leaves behind.
 * Through a provider whose writer fails, they check that a failed save leaves the previous file
 * readable. Each test gets its own folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using BraneTro.DataSource.Entity;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J34_XmlCacheTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test works under its own unique
        /// folder.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "j34-" + Guid.NewGuid());

        public void Dispose()
        {
            // A test that fails before writing leaves no folder, hence the check; deletion is
            // recursive so backups and subfolders go too.
            if (Directory.Exists(m_root))
                Directory.Delete(m_root, true);
        }

        /// <summary>The host's file provider whose writer fails once the file is opened, as on a full disk.</summary>
        private sealed class FailingWriterProvider : ICacheDataProvider
        {
            private readonly FileCacheDataProvider m_files = new FileCacheDataProvider();
            public bool IsCacheExist(string path) => m_files.IsCacheExist(path);
            public Stream GetReader(string path) => m_files.GetReader(path);
            public void CreateBackup(string path) => m_files.CreateBackup(path);
            /// <summary>
            /// Opens the real file through the file provider and closes it before throwing, so the
            /// failure comes after the target file was touched, which is what the restore has to
            /// survive.
            /// </summary>
            public Stream GetWriter(string path)
            {
                m_files.GetWriter(path).Dispose();
                throw new IOException("disk full");
            }
        }

        /// <summary>
        /// Each call is a full load, add and save cycle on a fresh cache, so the file grows by one
        /// transaction per call. For id 2 the entry gets OrderId 102 and the date 2 March 2024,
        /// which limits id to 1 to 31.
        /// </summary>
        private static void SaveTransaction(string path, long id, ICacheDataProvider provider = null)
        {
            var cache = new CachedTransactions(provider ?? new FileCacheDataProvider());
            cache.Load(path);
            var t = cache.BeginUpdate(id);
            t.OrderId = 100 + id;
            t.Date = new DateTime(2024, 3, (int)id);
            cache.EndUpdate(id, t);
            cache.Save(path);
        }

        /// <summary>
        /// Reads with a plain file provider, so the check never goes through a failing one.
        /// </summary>
        private static TradeNumber[] LoadIds(string path)
        {
            var loaded = new CachedTransactions(new FileCacheDataProvider());
            loaded.Load(path);
            return loaded.GetAll().Select(t => t.Id).ToArray();
        }

        [Fact]
        public void J34_CachedOrders_and_trades_save_and_load_by_id()
        {
            var orders = new CachedOrders();
            var updated = new List<CachedOrderInfo>();
            orders.ValueUpdated += updated.Add;
            var order = orders.BeginUpdate(42L);
            order.Date = new DateTime(2024, 3, 4);
            order.Status = OrderStatus.Pending;
            order.Info.OrderPrice = 101.5;
            order.Info.SecurityId = "SBER";
            orders.EndUpdate(42L, order);
            // EndUpdate raises ValueUpdated once, with the very object that was filled, and a
            // second BeginUpdate for the same id returns that object rather than a new one.
            Assert.Same(order, Assert.Single(updated));
            Assert.Same(order, orders.BeginUpdate(42L));
            orders.Save(m_root);

            var trades = new CachedTrades();
            var trade = trades.BeginUpdate("T-1");
            trade.Date = new DateTime(2024, 3, 4);
            trade.Price = 7;
            // The trade is never passed to EndUpdate, yet the test expects it to be saved and
            // loaded.
            trades.Save(m_root, true);

            // Orders and trades share one folder.
            Assert.True(orders.Exists(m_root));
            var loadedOrders = new CachedOrders();
            loadedOrders.Load(m_root);
            var o = loadedOrders.Find(42L);
            Assert.Equal((OrderStatus.Pending, 101.5, "SBER"), (o.Status, o.Info.OrderPrice, o.Info.SecurityId));
            // An id never stored comes back as null, not as an exception.
            Assert.Null(loadedOrders.Find(43L));

            var loadedTrades = new CachedTrades();
            loadedTrades.Load(m_root);
            Assert.Equal(new TradeNumber[] { "T-1" }, loadedTrades.Select(t => t.Id));
            Assert.Equal(7, loadedTrades.Find("T-1").Price);
        }

        [Fact]
        public void J34_Load_without_a_file_empties_and_a_broken_file_leaves_the_cache()
        {
            var trades = new CachedTrades();
            trades.BeginUpdate("T-1");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(m_root).FullName, "Trades.xml"), "<broken");
            // A file that cannot be parsed leaves the item already in memory, so Count stays 1.
            trades.Load(m_root);
            Assert.Equal(1, trades.Count);

            // A folder with no file is read as empty and clears what was held.
            trades.Load(Path.Combine(m_root, "none"));
            Assert.Equal(0, trades.Count);
        }

        [Fact]
        public void J34_CachedTransactions_keep_the_previous_saves_as_backups()
        {
            // The nested folders do not exist yet, so the first save has to create them.
            var path = Path.Combine(m_root, "a", "b");
            for (var id = 1; id <= 3; id++)
                SaveTransaction(path, id);

            Assert.Equal(new TradeNumber[] { 1L, 2L, 3L }, LoadIds(path));
            var file = Path.Combine(path, "Transactions.xml");
            // Counts occurrences of the element tag. bak0 holds the two transactions from before
            // the third save and bak1 the one from before the second, so bak0 is the newest
            // backup.
            Assert.Equal(2, File.ReadAllText(file + ".bak0").Split("<Transaction>").Length - 1);
            Assert.Equal(1, File.ReadAllText(file + ".bak1").Split("<Transaction>").Length - 1);
        }

        [Fact]
        public void J34_A_failed_transactions_save_puts_the_last_good_file_back()
        {
            var path = Path.Combine(m_root, "a", "b");
            SaveTransaction(path, 1);
            SaveTransaction(path, 2);

            // The IOException from the writer reaches the caller of Save, and afterwards the file
            // reads back with the two transactions of the last good save.
            Assert.Throws<IOException>(() => SaveTransaction(path, 3, new FailingWriterProvider()));
            Assert.Equal(new TradeNumber[] { 1L, 2L }, LoadIds(path));
        }
    }
}
