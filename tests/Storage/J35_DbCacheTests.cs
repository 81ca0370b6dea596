/*
 * Checks the SQLite-backed cache and the entity converters it stores. Orders, trades and
 * transactions written through one DatasourceDbCache context are read back, changed and removed
 * through later contexts on the same temporary file. Other tests cover how the CommissionCurrency
 * mapping follows a constructor flag and how Initialize clears links from old transactions to
 * orders no longer cached. They also cover how orders and trades convert to storable values and
 * back through a data source, and which incoming order changes IsNeedModify reports.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using BraneTro.DataSource.Entity;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>Global: Initialize reads the application clock.</summary>
    [Collection("Global")]
    public class J35_DbCacheTests : IDisposable
    {
        /// <summary>The data source the converters resolve accounts and securities through.</summary>
        private sealed class Source : ITradeSource, IPortfolioSourceBase, ISecuritiesInfo
        {
            /// <summary>
            /// The only security this source knows; converters that resolve "SBER" get this very
            /// instance back.
            /// </summary>
            public readonly Security Sber = new Security { Id = "SBER", Name = "SBER" };
            public Account GetAccountOrStub(string accountId) => Account.MakeAccountStub(this, accountId);
            public IDataSourceSecurity GetSecurityById(string id) => id == Sber.Id ? Sber : null;
            public string Name => "DS";
            /// <summary>
            /// Members the converters are not expected to call throw, so any such call fails the
            /// test instead of returning a made-up value.
            /// </summary>
            public DateTime ServerTime => throw new NotSupportedException();
            public bool IsServerTimeWasAproximated => throw new NotSupportedException();
            public bool IsConnected => throw new NotSupportedException();
            public void AttachTradeEvents(BlockDelegate<OrderInfo> o, BlockDelegate<TradeWithOwner> t, TransactionDelegate x) => throw new NotSupportedException();
            public void DetachTradeEvents(BlockDelegate<OrderInfo> o, BlockDelegate<TradeWithOwner> t, TransactionDelegate x) => throw new NotSupportedException();
            public TradeNumber NewOrder(IDataSourceSecurity s, Account a, OrderType t, bool b, double? p, double? sl, double q, ICommentInfoWithPortfolio c, DateTime e, OrderParameters op) => throw new NotSupportedException();
            public ISecurityData GetSecurityData(IDataSourceSecurity security) => throw new NotSupportedException();
            public IEnumerable<IDataSourceSecurity> GetSecurities(string f, ActiveType a, string p, NewSecuritiesInfo n = null, bool e = false) => throw new NotSupportedException();
            public IEnumerable<DateTime> GetExpirations(IDataSourceSecurity baseSecurity) => throw new NotSupportedException();
            public IEnumerable<DateTime> GetExpirations(string placeId = null, ActiveType activeType = ActiveType.Futures) => throw new NotSupportedException();
            public IEnumerable<IDataSourceTradePlace> GetTradePlaces(bool onlyAllowedTrade) => throw new NotSupportedException();
            public IDataSourceTradePlace GetTradePlaceById(string id) => throw new NotSupportedException();
            public ActiveType GetSupportActiveTypes() => throw new NotSupportedException();
        }

        /// <summary>
        /// Builds order 42 for account ACC on Sber with the given session and status. Quantity and
        /// RestQuantity both take the given quantity, so a changed quantity changes both.
        /// </summary>
        private static OrderInfo Order(Source ds, int session, OrderStatus status, double quantity) =>
            new OrderInfo(new ExtendedOrderInfo { IsBuy = true, OrderPrice = 100, Note = "n" })
            {
                Id = 42L, Account = ds.GetAccountOrStub("ACC"), Security = ds.Sber, SessionId = session,
                Status = status, Quantity = quantity, RestQuantity = quantity, Date = new DateTime(2024, 3, 4)
            };
        /// <summary>
        /// One database file per test instance, deleted in Dispose.
        /// </summary>
        private readonly string m_file = Path.Combine(Path.GetTempPath(), "j35-" + Guid.NewGuid() + ".db");

        public void Dispose()
        {
            // Pooled SQLite connections can keep the file open after the contexts are disposed;
            // clearing the pools first lets File.Delete succeed.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(m_file);
        }

        /// <summary>The host's part: options for a provider and place, and the schema from the model.</summary>
        private DatasourceDbCache Open()
        {
            // Each call gives a new context on the same file, so what a later context sees has
            // gone through Save and the database, not through the memory of an earlier context.
            var db = new DatasourceDbCache(new DbContextOptionsBuilder<DatasourceDbCache>().UseSqlite("Data Source=" + m_file).Options);
            // EnsureCreated builds the tables from the model on the first call and leaves an
            // existing database alone on later ones.
            db.Database.EnsureCreated();
            return db;
        }

        /// <summary>
        /// The BeginUpdate, fill and EndUpdate sequence that every cache in these tests is written
        /// through.
        /// </summary>
        private static void Store<T>(IFastDataStorageCallback<T, TradeNumber> cache, TradeNumber id, Action<T> fill)
        {
            var item = cache.BeginUpdate(id);
            fill(item);
            cache.EndUpdate(id, item);
        }

        [Fact]
        public void J35_DatasourceDbCache_stores_orders_trades_and_transactions_in_sqlite()
        {
            var day = new DateTime(2024, 3, 4, 10, 0, 0);
            using (var context = Open())
            {
                IDataSourceCache db = context;
                Store(db.OrdersCache, 42L, o => { o.Date = day; o.Status = OrderStatus.Pending; o.Info.IsBuy = true; o.Info.OrderPrice = 101.5; o.Info.SecurityId = "SBER"; });
                // The trade's order id is given as a string while the transaction's is numeric;
                // both go through TradeNumber.
                Store(db.TradesCache, "T-1", t => { t.Date = day; t.Price = 101.5; t.OrderId = "42"; t.Info.Account = "ACC"; });
                Store(db.TransactionsCache, 7L, t => { t.Date = day; t.OrderId = 42L; t.Info.Note = "n"; });
                db.Save();
            }

            // Second context: reads what the first one saved, then updates the order and removes
            // the trade.
            using (var context = Open())
            {
                IDataSourceCache db = context;
                var o = Assert.Single(db.OrdersCache.GetAll());
                Assert.Equal(((TradeNumber)42L, OrderStatus.Pending, true, 101.5, "SBER"), (o.Id, o.Status, o.Info.IsBuy, o.Info.OrderPrice, o.Info.SecurityId));
                var t = Assert.Single(db.TradesCache.GetAll());
                Assert.Equal(((TradeNumber)"T-1", 101.5, "ACC"), (t.Id, t.Price, t.Info.Account));
                var x = Assert.Single(db.TransactionsCache.GetAll());
                Assert.Equal(((TradeNumber)7L, (TradeNumber)42L, "n"), (x.Id, x.OrderId, x.Info.Note));

                // Storing id 42 again updates the existing row rather than adding one; the third
                // context finds a single order, now Filled.
                Store(db.OrdersCache, 42L, o2 => o2.Status = OrderStatus.Filled);
                db.TradesCache.Remove("T-1");
                db.Save();
            }

            using (var context = Open())
            {
                IDataSourceCache db = context;
                Assert.Equal(OrderStatus.Filled, db.OrdersCache.GetAll().Single().Status);
                Assert.Equal(0, db.TradesCache.Count);
            }
        }

        [Fact]
        public void J35_Each_context_maps_CommissionCurrency_by_its_own_old_flag()
        {
            var options = new DbContextOptionsBuilder<DatasourceDbCache>().UseSqlite("Data Source=" + m_file).Options;
            // The flag alternates true, false, true, so if a model built for one context were
            // reused by the next, the second or third check would fail. With the old flag set,
            // CommissionCurrency is left out of the trade mapping.
            foreach (var old in new[] { true, false, true })
                using (var db = new DatasourceDbCache(options, old))
                    Assert.Equal(old, db.Model.FindEntityType(typeof(CachedTradeInfo)).FindProperty("CommissionCurrency") == null);
        }

        [Fact]
        public void J35_Initialize_unlinks_old_transactions_of_orders_no_longer_cached()
        {
            // Ten days back from the application clock, which the test expects Initialize to treat
            // as old.
            var old = DateTime.Today.AddDays(-10);
            using (var db = Open())
            {
                Store(db.OrdersCache, 1L, o => o.Date = old);
                // Transaction 10 points at order 1, which is cached. 20 points at order 2, which
                // is not. 30 points at order 3, also not cached, but is dated today.
                Store(db.TransactionsCache, 10L, t => { t.Date = old; t.OrderId = 1L; });
                Store(db.TransactionsCache, 20L, t => { t.Date = old; t.OrderId = 2L; });
                Store(db.TransactionsCache, 30L, t => { t.Date = DateTime.Today; t.OrderId = 3L; });
                db.Save();
            }
            using (var db = Open())
            {
                db.Initialize();
                // Initialize changes the cache in memory; Save writes that change so the next
                // context can see it.
                db.Save();
            }
            // Only the old transaction of an uncached order loses its link, shown as 20:0. The
            // recent one keeps order 3, and the one whose order is cached keeps order 1. The
            // strings are sorted so row order does not matter.
            using (var db = Open())
                Assert.Equal(new[] { "10:1", "20:0", "30:3" }, db.TransactionsCache.GetAll().Select(t => t.Id + ":" + t.OrderId).OrderBy(s => s));
        }

        [Fact]
        public void J35_Converters_make_values_storable_and_rebuild_orders_and_trades()
        {
            var ds = new Source();
            var order = Order(ds, 1, OrderStatus.Pending, 5);
            // A NaN price and the extreme DateTime values cannot be stored as they are. FromOrder
            // turns the price into 0 and clamps both dates into the SqlDateTime range.
            order.Info.OrderPrice = double.NaN;
            order.Date = DateTime.MinValue;
            order.ExpirationDate = DateTime.MaxValue;
            var cached = new CachedOrderInfo();
            cached.FromOrder(order);
            // Account and security are kept only as their ids, ACC and SBER.
            Assert.Equal((0.0, (DateTime)SqlDateTime.MinValue, (DateTime)SqlDateTime.MaxValue, "ACC", "SBER"),
                         (cached.Info.OrderPrice, cached.Date, cached.ExpirationDate, cached.Info.Account, cached.Info.SecurityId));
            var back = cached.ToOrder(ds);
            Assert.Equal(((TradeNumber)42L, true, "n", 5.0), (back.Id, back.Info.IsBuy, back.Info.Note, back.Quantity));
            // ToOrder resolves the security id through the source, giving back the same Sber
            // instance.
            Assert.Same(ds.Sber, back.Security);

            var trade = new CachedTradeInfo();
            // GAZP is unknown to the source. The rebuilt trade still carries that id, its NaN
            // price comes back as 0, and it is flagged IsRestored.
            trade.FromTrade(new TradeWithOwner { Id = "T-1", OrderId = 42L, Price = double.NaN, Quantity = 3, Account = back.Account, Security = Security.MakeSecurityStub("GAZP"), Date = new DateTime(2024, 3, 4) });
            var t = trade.ToTrade(ds);
            Assert.Equal(((TradeNumber)"T-1", (TradeNumber)42L, 0.0, 3.0, "GAZP", true), (t.Id, t.OrderId, t.Price, t.Quantity, t.Security.Id, t.IsRestored));
        }

        /// <summary>
        /// Each row gives the stored session, incoming session, stored status, incoming status,
        /// incoming quantity against a stored 5, and the expected answer. Incoming session 0 with a
        /// new status is not a change, but a later session with nothing else changed is. Within one
        /// session, stored Cancelled going back to Pending is not a change, Pending to Cancelled
        /// is, a quantity of 6 against 5 is, and an identical order is not.
        /// </summary>
        [Theory]
        [InlineData(1, 0, OrderStatus.Pending, OrderStatus.Filled, 5, false)]
        [InlineData(1, 2, OrderStatus.Filled, OrderStatus.Filled, 5, true)]
        [InlineData(1, 1, OrderStatus.Cancelled, OrderStatus.Pending, 5, false)]
        [InlineData(1, 1, OrderStatus.Pending, OrderStatus.Cancelled, 5, true)]
        [InlineData(1, 1, OrderStatus.Pending, OrderStatus.Pending, 6, true)]
        [InlineData(1, 1, OrderStatus.Pending, OrderStatus.Pending, 5, false)]
        public void J35_IsNeedModify_follows_sessions_and_statuses(int storedSession, int session, OrderStatus stored, OrderStatus incoming, double quantity, bool expected)
        {
            var ds = new Source();
            var cached = new CachedOrderInfo();
            cached.FromOrder(Order(ds, storedSession, stored, 5));
            Assert.Equal(expected, cached.IsNeedModify(Order(ds, session, incoming, quantity)));
        }
    }
}
