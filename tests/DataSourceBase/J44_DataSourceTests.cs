/*
 * Drives AbstractDataSource through Source, a minimal subclass that creates the test's instruments
 * inside AfterConnect. The tests cover securities lookup, order and trade delivery through
 * AttachTradeEvents, and state written to a folder and read back by a fresh instance on the same
 * folder. They also cover a host cache factory obtained through Locator, the scheduler taking an
 * unlicensed source offline, trades held back until their transaction's reply arrives, and
 * transaction callbacks. Each source is initialized before it is connected, and every source
 * created is recorded so that Dispose can disconnect and dispose it before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BraneTro.DataSource;
using BraneTro.Utils;
using BraneTro.Utils.ioc;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>
    /// J44 and J50 through the smallest plug-in data source. In the Global collection: the source
    /// asks Locator for the host's cache factory.
    /// </summary>
    [Collection("Global")]
    public class J44_DataSourceTests : IDisposable
    {
        /// <summary>
        /// A new folder per test-class instance, so caches written by one test never appear in
        /// another; Dispose deletes it.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "h7-" + Guid.NewGuid().ToString("N"));
        private readonly List<Source> m_sources = new List<Source>();

        public void Dispose()
        {
            // Sources that were never connected are disconnected too, before being disposed.
            foreach (var ds in m_sources)
            {
                ds.Disconnect();
                ds.Dispose();
            }
            // An IOException while deleting is ignored and the folder is left in place.
            try { Directory.Delete(m_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// The smallest plug-in: no licence checker; its broker side makes the test's instruments
        /// once the link is up.
        /// </summary>
        public sealed class Source : AbstractDataSource<BaseSecurity>
        {
            /// <summary>
            /// Each entry is an id and a decimal count; for example 2 decimals gives a Tick of
            /// 0.01.
            /// </summary>
            public (string Id, int Decimals)[] Instruments = new (string, int)[0];

            public Source(string folder) : base("H7Source", "H7", folder)
            {
            }

            /// <summary>
            /// Passes the base class's trade cache to each security's data helper.
            /// </summary>
            protected override SecDataHelper MakeSecurityData(SecurityHelper sec) => new Data(this, sec, m_allTrades);

            /// <summary>
            /// Connected asserts IsReady as soon as Connect returns, which relies on the securities
            /// being created here before SetConnected is called.
            /// </summary>
            protected override void AfterConnect()
            {
                base.AfterConnect();
                foreach (var (id, decimals) in Instruments)
                    MakeSecurity(id, decimals);
                SetConnected();
            }

            /// <summary>
            /// The plug-in's order entry: a transaction whose outcome goes to done.
            /// </summary>
            public long Send(ICommentInfo comment, TransactionDelegate done)
            {
                // The callback is stored under the id from NewTransaction, and UpdateTransaction
                // later finds it by that id; done may be null.
                long id = NewTransaction(comment);
                m_callbackHelper.RegisterCallback(id, done);
                return id;
            }

            public int LaggedTrades
            {
                // The lagged list is read under the same lock the base class uses for it, because
                // trades may be parked from another thread.
                get { lock (m_laggedLock) return m_laggedTrades.Count; }
            }
        }

        public sealed class Data : SecDataHelper
        {
            public Data(IDataSource ds, SecurityHelper sec, ITradeInfoCache cache) : base(ds, sec, cache)
            {
            }
        }

        /// <summary>
        /// Initialize must succeed before Connect, and the source is recorded for cleanup before
        /// either call.
        /// </summary>
        private Source Connected(params (string, int)[] instruments)
        {
            var ds = new Source(m_folder) { Instruments = instruments };
            m_sources.Add(ds);
            Assert.True(ds.Initialize());
            ds.Connect();
            return ds;
        }

        private static void Eventually(Func<bool> condition, string what, int seconds = 5)
        {
            // Wait.Until takes milliseconds, so the default of 5 seconds becomes 5000.
            Assert.True(Wait.Until(condition, seconds * 1000), "timed out waiting for " + what);
        }

        /// <summary>
        /// ExpirationDate is today plus days, so a negative value puts the order's expiry in the
        /// past.
        /// </summary>
        private static OrderInfo Order(ITradeSource ds, long id, IDataSourceSecurity sec, OrderStatus status, int days = 1) =>
            new OrderInfo(new ExtendedOrderInfo { IsBuy = true, OrderPrice = 250, OrderType = OrderType.Limit })
            {
                Id = id, Security = sec, Account = new Account(ds, "A1", "A1"), OrderType = OrderType.Limit, Quantity = 10,
                RestQuantity = 0, Date = DateTime.Now, ExpirationDate = DateTime.Today.AddDays(days), Status = status,
            };

        /// <summary>
        /// The trade is tied to its order only through OrderId.
        /// </summary>
        private static TradeWithOwner Trade(ITradeSource ds, long id, long orderId, IDataSourceSecurity sec) =>
            new TradeWithOwner { Id = id, OrderId = orderId, Account = new Account(ds, "A1", "A1"), Security = sec, IsBuy = true, Quantity = 10, Price = 250, Date = DateTime.Now };

        [Fact]
        public void J44_Source_ServesSecuritiesDeliversOrdersAndTradesAndKeepsItsSecuritiesCache()
        {
            var ds = Connected(("SBER", 2), ("GAZP", 3));
            Assert.True(ds.IsReady);

            var sber = ds.GetSecurityById("SBER");
            Assert.Equal(0.01, sber.Tick, 10);
            Assert.Same(ds.GetTradePlaceById("H7"), sber.TradePlace);
            // The filter "GA" selects only GAZP from the two instruments.
            Assert.Equal(new[] { "GAZP" }, ds.GetSecurities("GA", ActiveType.All, null).Select(s => s.Id));
            // The same data object is returned on each call for a security.
            Assert.Same(ds.GetSecurityData(sber), ds.GetSecurityData(sber));

            var orders = new List<OrderInfo>();
            var trades = new List<TradeWithOwner>();
            // The order and trade handlers may run on another thread, so both lists are locked.
            ds.AttachTradeEvents((s, items) => { lock (orders) orders.AddRange(items); }, (s, items) => { lock (trades) trades.AddRange(items); }, null);
            ds.AddOrderInfo(Order(ds, 11, sber, OrderStatus.Executed));
            ds.AddTradeInfo(Trade(ds, 21, 11, sber));
            // Only the trade is awaited and the order is checked right after, so the test relies
            // on an order being delivered no later than its trade.
            Eventually(() => { lock (trades) return trades.Count == 1; }, "the trade");
            Assert.Equal(11, orders.Single().Id.LongValue);
            Assert.Equal(11, trades.Single().OrderId.LongValue);

            ds.Disconnect();
            Assert.Equal(DSConnectionState.Disconnected, ds.ConnectionState);

            // This instance is never connected; its securities come from the cache the first
            // source wrote to the same folder.
            var again = new Source(m_folder);
            m_sources.Add(again);
            Assert.True(again.Initialize());
            Assert.Equal(new[] { "GAZP", "SBER" }, again.GetSecurities(null, ActiveType.All, null).Select(s => s.Id).OrderBy(id => id));
            // The 3 decimals of GAZP survive the cache as a tick of 0.001.
            Assert.Equal(0.001, again.GetSecurityById("GAZP").Tick, 10);
        }

        /// <summary>
        /// A host's cache factory: each source's cache in a folder of the host's own.
        /// </summary>
        public sealed class Caches : IDataSourceCacheFactory
        {
            /// <summary>
            /// The cache is placed in a "host" subfolder, so a source built with this factory sees
            /// none of the data written to the folder itself.
            /// </summary>
            public IDataSourceCache GetDataSourceCache(string dsName, string path) =>
                new BraneTro.DataSource.Entity.XmlDataSourceCache(Path.Combine(path, "host"));
        }

        [Fact]
        public void J44_Restart_OrdersTradesAndTransactionComeBackFromTheFolder_ActiveOrdersPastTheirDayExpire()
        {
            var ds = Connected(("SBER", 2));
            var sber = ds.GetSecurityById("SBER");
            long tx = ds.Send(new CommentInfo("sig"), null);
            // Links transaction tx to order 11 so that the link is written to the folder.
            ds.UpdateTransaction(tx, 11L, null, false, true);
            ds.AddOrderInfo(Order(ds, 11, sber, OrderStatus.Active));
            // Order 12 expired yesterday while still Active.
            ds.AddOrderInfo(Order(ds, 12, sber, OrderStatus.Active, -1));
            ds.AddTradeInfo(Trade(ds, 21, 11, sber));
            var stored = 0;
            // The handler may run on another thread, so the count is updated with Interlocked.
            ds.AttachTradeEvents(null, (s, items) => Interlocked.Add(ref stored, items.Count), null);
            // Waits until the trade has been stored, so it is in the folder before the source
            // disconnects.
            Eventually(() => Volatile.Read(ref stored) >= 1, "the trade");
            ds.Disconnect();

            var again = new Source(m_folder);
            m_sources.Add(again);
            Assert.True(again.Initialize());
            var trades = new List<TradeWithOwner>();
            // The handler is attached after Initialize and still receives the restored trade, as
            // Assert.Single shows.
            again.AttachTradeEvents(null, (s, items) => trades.AddRange(items), null);

            var orders = again.Orders.ToDictionary(o => o.Id.LongValue);
            Assert.Equal(OrderStatus.Active, orders[11].Status);
            // On load, an order still Active after its expiry date is marked Expired.
            Assert.Equal(OrderStatus.Expired, orders[12].Status);
            // The restored order refers to this instance's own security object.
            Assert.Same(again.GetSecurityById("SBER"), orders[11].Security);
            Assert.Equal((250.0, "A1"), (orders[11].Info.OrderPrice, orders[11].Account.Id));
            var trade = Assert.Single(trades);
            Assert.Equal((21L, 11L, 250.0, "A1"), (trade.Id.LongValue, trade.OrderId.LongValue, trade.Price, trade.Account.Id));
            Assert.Equal(tx, again.GetTransactionByOrder(11L).Id.LongValue);

            var container = new ObjectContainer();
            container.Register<IDataSourceCacheFactory>(new Caches());
            // Locator is global state, which is why the class runs in the Global collection; the
            // finally block clears the provider so later tests do not pick up this factory.
            Locator.SetLocatorProvider(() => container);
            try
            {
                var hosted = new Source(m_folder);
                m_sources.Add(hosted);
                Assert.True(hosted.Initialize());
                // The cache in the "host" subfolder holds no orders.
                Assert.Empty(hosted.Orders);
            }
            finally
            {
                Locator.SetLocatorProvider(null);
            }
        }

        [Fact]
        public void J44_SourceWithoutLicenceChecker_IsRefusedAndTakenOfflineByTheScheduler()
        {
            var ds = Connected(("SBER", 2));
            Assert.Equal(LicenseState.Undefined, ds.LicenseState);
            // With no checker, even a tried key gives Undefined.
            Assert.Equal(LicenseState.Undefined, ds.CheckKey(Guid.Empty.ToString()));

            var now = DateTime.Now - DateTime.Today;
            var week = new WeekSchedule(false);
            foreach (var day in week.Days)
            {
                day.IsEnabled = true;
                // Adding 22 and 26 hours and taking the remainder of a day gives two hours before
                // and after now; for example, 10:00 gives 08:00 to 12:00. The source is therefore
                // inside its window, and the disconnect comes from the Undefined licence state.
                day.Start = TimeSpan.FromTicks((now + TimeSpan.FromHours(22)).Ticks % TimeSpan.TicksPerDay);
                day.Stop = TimeSpan.FromTicks((now + TimeSpan.FromHours(26)).Ticks % TimeSpan.TicksPerDay);
            }
            week.IsEnabled = true;
            // using disposes the scheduler when the test ends.
            using var scheduler = new Scheduler(ds) { Schedule = week };
            scheduler.Start();

            Eventually(() => ds.ConnectionState == DSConnectionState.Disconnected, "the scheduler's disconnect", 10);
        }

        [Fact]
        public void J44_OrderAndTradeAheadOfTheTransactionReply_WaitForIt()
        {
            var ds = Connected(("SBER", 2));
            var sber = ds.GetSecurityById("SBER");
            var orders = new List<OrderInfo>();
            var trades = new List<TradeWithOwner>();
            ds.AttachTradeEvents((s, items) => { lock (orders) orders.AddRange(items); }, (s, items) => { lock (trades) trades.AddRange(items); }, null);

            // The transaction has no reply yet, so the order and trade that follow cannot be
            // matched to it.
            long id = ds.Send(new CommentInfo("sig"), null);
            ds.AddOrderInfo(Order(ds, 11, sber, OrderStatus.Active));
            ds.AddTradeInfo(Trade(ds, 21, 11, sber));
            // The trade is parked while its order waits for the reply, and the order is not
            // delivered either.
            Eventually(() => ds.LaggedTrades == 1, "the trade parked");
            lock (orders)
                Assert.Empty(orders);

            // The assertions below do not wait, so they rely on the held order and trade being
            // delivered before UpdateTransaction returns.
            ds.UpdateTransaction(id, 11, "placed", false, true);

            Assert.Equal(11, orders.Single().Id.LongValue);
            Assert.Equal(21, trades.Single().Id.LongValue);
            Assert.Equal(id, ds.GetTransactionByOrder(11).Id.LongValue);
        }

        [Fact]
        public void J50_RegisteredCallback_FiresOnceWithTheOperationsTransactionInfo()
        {
            // The source is never initialized or connected; transactions work without a
            // connection.
            var ds = new Source(m_folder);
            m_sources.Add(ds);
            var outcomes = new List<TransactionInfo>();
            var reports = new List<TransactionInfo>();
            // The transaction handler receives every update, unlike the registered callback.
            ds.AttachTradeEvents(null, null, reports.Add);

            long id = ds.Send(new CommentInfo("sig"), outcomes.Add);
            ds.UpdateTransaction(id, 77, "placed", false, true);
            // A second update for the same id reaches the handler but not the callback.
            ds.UpdateTransaction(id, 77, "placed again", false, true);

            var info = Assert.Single(outcomes);
            Assert.Same(ds, info.DataSource);
            Assert.Equal(id, info.TransactionId.LongValue);
            Assert.Equal(77, info.OrderId.LongValue);
            Assert.True(info.IsSuccess);
            // The callback carries the message from the first update.
            Assert.Equal("placed", info.Message);
            Assert.Equal("sig", info.Comment.Signal);
            Assert.Equal(new[] { "placed", "placed again" }, reports.Select(r => r.Message));
        }

        [Fact]
        public void J50_RejectedOperation_ReachesItsCallbackWithTheCommentAndDropsTheTransaction()
        {
            var ds = new Source(m_folder);
            m_sources.Add(ds);
            var outcomes = new List<TransactionInfo>();

            long id = ds.Send(new CommentInfo("sig"), outcomes.Add);
            // A transaction that has no order yet counts as empty.
            Assert.True(ds.HasEmptyTransaction());
            ds.UpdateTransaction(id, 0, "no money", true, false);

            var info = Assert.Single(outcomes);
            Assert.False(info.IsSuccess);
            Assert.Equal("no money", info.Message);
            Assert.Equal("sig", info.Comment.Signal);
            // The rejected transaction is removed, so none is left empty.
            Assert.False(ds.HasEmptyTransaction());
        }
    }
}
