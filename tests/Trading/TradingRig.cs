/*
 * Shared fixture for the trading tests, which all run as one partial class. The constructor
 * registers a Plugins and a Notes instance in a fresh ObjectContainer and points Locator at it;
 * sources can then find the pretrade plug-in and the notificator there. Each source made by
 * Connected works in a folder unique to the test instance and is recorded so Dispose can
 * disconnect it. Broker stands for the broker: it records placed and cancelled orders, and the
 * test answers for the broker through Accept and Trade. Feed lets a test push quotes and trades,
 * Pretrade holds the rule accounts and message templates, and the "Global" collection keeps these
 * tests from running in parallel with others that swap Locator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BraneTro.DataCommon;
using BraneTro.DataCommon.Plugin;
using BraneTro.DataCommon.Pretrade;
using BraneTro.DataSource;
using BraneTro.Notification;
using BraneTro.Utils;
using BraneTro.Utils.ioc;
using Microsoft.Extensions.Logging;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>
    /// Trading jobs J49, J51 and J52 through a connected source of the smallest plug-in kind and the
    /// host's services (plug-in manager with the pretrade plug-in, notificator) in Locator.
    /// </summary>
    [Collection("Global")]
    public partial class TradingJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "h9-" + Guid.NewGuid().ToString("N"));
        private readonly Plugins m_plugins = new Plugins();
        private readonly Notes m_notes = new Notes();
        private readonly List<Broker> m_sources = new List<Broker>();

        public TradingJobTests()
        {
            var container = new ObjectContainer();
            container.Register<IPluginManager>(m_plugins);
            container.Register<INotificator>(m_notes);
            // The container is static state shared across the whole process, which is why the
            // class sits in the "Global" collection.
            Locator.SetLocatorProvider(() => container);
        }

        public void Dispose()
        {
            // Each source is disconnected before it is disposed.
            foreach (var ds in m_sources)
            {
                ds.Disconnect();
                ds.Dispose();
            }
            // Clearing Locator stops a later test from seeing this instance's services.
            Locator.SetLocatorProvider(null);
            // Deleting the folder is best effort. A folder that was never created raises
            // DirectoryNotFoundException, which is an IOException, and is ignored.
            try { Directory.Delete(m_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// An initialized and connected source.
        /// </summary>
        private Broker Connected(Broker parent = null)
        {
            // The source is named "H9Broker" without a parent and "H9Child" with one.
            var ds = new Broker(m_folder, parent);
            m_sources.Add(ds);
            // The source must initialize and, after Connect, report IsReady, or the test fails
            // here.
            Assert.True(ds.Initialize());
            ds.Connect();
            Assert.True(ds.IsReady);
            return ds;
        }

        private static void Eventually(Func<bool> condition, string what)
        {
            // Fails with the description when the wait gives up.
            Assert.True(Wait.Until(condition), "timed out waiting for " + what);
        }

        /// <summary>
        /// The signal text is "sig" followed by the portfolio id.
        /// </summary>
        private static CommentInfoWithPortfolioId Comment(OrderType type, long portfolioId = 1) =>
            new CommentInfoWithPortfolioId(new CommentInfo("sig" + portfolioId), portfolioId, type);

        /// <summary>
        /// The smallest trading plug-in: its broker side records what it is asked; the test answers
        /// for the broker through Accept.
        /// </summary>
        public sealed class Broker : AbstractDataSourceWithRelativeSupport<BaseSecurity>
        {
            /// <summary>
            /// Filled on the source's threads; tests lock the list before reading it.
            /// </summary>
            public readonly List<OrderInfo> Placed = new List<OrderInfo>();
            public readonly List<OrderInfo> Cancelled = new List<OrderInfo>();
            /// <summary>
            /// Runs inside NewLimitOrder with the transaction id, as a broker's own thread would.
            /// </summary>
            public Action<TradeNumber> OnPlaced;

            public Broker(string folder, Broker parent) : base(parent == null ? "H9Broker" : "H9Child", "H9", true, true, folder, parent)
            {
            }

            /// <summary>
            /// Every security's data is a Feed, which is what lets Feed() cast without checking.
            /// </summary>
            protected override SecDataHelper MakeSecurityData(SecurityHelper sec) => new Feed(this, sec, m_allTrades);

            protected override void AfterConnect()
            {
                base.AfterConnect();
                // Marking the source connected right after the base step is what makes IsReady
                // true in Connected.
                SetConnected();
            }

            protected override TradeNumber NewLimitOrder(IDataSourceSecurity security, Account account, OrderType type, bool isBuy, double? price, double quantity, ICommentInfo comment, DateTime endDate)
            {
                // Placing only records the order under a new transaction id, as Active with its
                // whole quantity resting. OnPlaced runs after the order is recorded and before the
                // id is returned.
                var id = NewTransaction(comment);
                var order = new OrderInfo(new ExtendedOrderInfo(comment) { IsBuy = isBuy, OrderPrice = price ?? 0, OrderType = type })
                {
                    Id = id, Security = security, Account = account, OrderType = type, Quantity = quantity,
                    RestQuantity = quantity, Date = ServerTime, ExpirationDate = endDate, Status = OrderStatus.Active,
                };
                lock (Placed)
                    Placed.Add(order);
                OnPlaced?.Invoke(id);
                return id;
            }

            protected override void CancelOrderAtBroker(OrderInfo order)
            {
                // Only records the request; the order keeps its status.
                lock (Cancelled)
                    Cancelled.Add(order);
            }

            /// <summary>
            /// The broker accepts a placed order under its own order id and reports it active.
            /// </summary>
            public OrderInfo Accept(OrderInfo placed, long orderId, DateTime? date = null)
            {
                // Ties the transaction id to the broker's id, then reports a copy under that id. A
                // past date lets a test age the order.
                UpdateTransaction(placed.Id, orderId, "accepted", false, true);
                var order = (OrderInfo)placed.Clone();
                order.Id = orderId;
                order.Date = date ?? ServerTime;
                AddOrderInfo(order);
                return order;
            }

            public IDataSourceSecurity Security(string id, int lotSize = 1)
            {
                // After creation, the security's fin info is marked as trading enabled.
                MakeSecurity(id, 2, 1, lotSize, 0.01);
                var sec = GetSecurityById(id);
                Feed(sec).FinInfo.IsTradingEnabled = true;
                return sec;
            }

            public Feed Feed(IDataSourceSecurity sec) => (Feed)GetSecurityData(sec);

            public Account Account(string id, double money = 100000)
            {
                var account = new Account(this, id, id);
                AddAccount(account);
                // Each account also gets a RUB money row with both rests set to money, 100000 by
                // default.
                RaiseBalanceEvent(new BalanceInfo { Account = account, Security = MakeCurrency("RUB", 2, id), IncomeRest = money, RealRest = money }, false);
                return account;
            }

            /// <summary>
            /// Trades carry OrderId 0, so they match no placed order.
            /// </summary>
            public void Trade(Account account, IDataSourceSecurity sec, long id, bool isBuy, double qty, double price, DateTime date) =>
                AddTradeInfo(new TradeWithOwner { Id = id, OrderId = 0, Account = account, Security = sec, IsBuy = isBuy, Quantity = qty, Price = price, Date = date });
        }

        /// <summary>
        /// The plug-in's security data: trades and quotes come from the test.
        /// </summary>
        public sealed class Feed : SecDataWithTradesBuf
        {
            public Feed(IDataSource ds, SecurityHelper sec, ITradeInfoCache cache) : base(ds, sec, cache, 0)
            {
            }

            /// <summary>
            /// One trade per price, each for quantity 1, spaced a second apart from date.
            /// </summary>
            public void Trades(DateTime date, params double[] prices) =>
                AddNewTrades(prices.Select((p, i) => (ITrade)new Trade { Date = date.AddSeconds(i), Price = p, Quantity = 1, Security = Security }).ToArray(), true);

            /// <summary>
            /// Changes the shared FinInfo in place and then fires the update, so each call is one
            /// quote event.
            /// </summary>
            public void Quote(Action<FinInfo> set)
            {
                set(FinInfo);
                FireFinInfoUpdated();
            }
        }

        public sealed class Plugins : IPluginManager
        {
            public object Pretrade;

            /// <summary>
            /// Returns Pretrade for any T it implements and default otherwise, so with no plug-in
            /// set every lookup gives null.
            /// </summary>
            public T GetPlugin<T>() => Pretrade is T plugin ? plugin : default;
        }

        public sealed class Notes : INotificator
        {
            public readonly List<string> Messages = new List<string>();

            /// <summary>
            /// Only the message text is kept; type, source and code are dropped.
            /// </summary>
            public void NotifyApplicationMessage(NotificationType type, string message, string source, int code)
            {
                lock (Messages)
                    Messages.Add(message);
            }
        }

        /// <summary>
        /// The host's log: keeps the lines of one category.
        /// </summary>
        public sealed class HostLog : ILoggerFactory, ILogger
        {
            private readonly string m_category;
            public readonly List<string> Lines = new List<string>();

            public HostLog(string category) => m_category = category;

            /// <summary>
            /// Only the chosen category logs into Lines; every other category gets the null logger.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => categoryName == m_category ? this : Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            public void AddProvider(ILoggerProvider provider) { }
            public void Dispose() { }
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                lock (Lines)
                    Lines.Add(formatter(state, exception));
            }
        }

        /// <summary>
        /// The host's pretrade plug-in with one executing account; messages name the rule broken.
        /// </summary>
        public sealed class Pretrade : IPretradeManager
        {
            public List<PretradeAccount> Accounts { get; } = new List<PretradeAccount>();

            public ISecurityData FindMoneyData(BaseData data) => null;

            /// <summary>
            /// "{0}: {1}" puts the account id before the rule text. Ids not listed come back
            /// unchanged, which is why refusal messages read as the rule's id followed by its
            /// figures.
            /// </summary>
            public string GetMessage(string id) => id switch
            {
                "PretradeErrorWithAcc" => "{0}: {1}",
                "FormattedOrderError" => "{0}",
                "FormattedOrderError2" => "{0} {1} {2}",
                "FormattedOrderError3" => "{0} {1} {2} {3}",
                "NoFilterForSecurity" => "NoFilterForSecurity {0}",
                _ => id,
            };

            public event EventHandler PretradeSettingsChanged;

            /// <summary>
            /// Raises PretradeSettingsChanged for the subscribers of the plug-in.
            /// </summary>
            public void Changed() => PretradeSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
