/*
 * Trading half and base of every data source. It keeps the source's orders (m_orders), trades
 * (m_trades), transactions and balances, and hands every change to the subscribers of
 * AttachTradeEvents and AttachAccountEvents. Orders, trades and transactions are stored in the
 * IDataSourceCache that the host's IDataSourceCacheFactory gives for the source, or else in the XML
 * cache in CacheFolder; LoadCache reads them back. A transaction is opened by NewTransaction with
 * an empty order id; while one is empty, the source parks (lags) the orders and trades it cannot
 * match, and UpdateTransaction, which sets the order id, lets them through. Operation outcomes go
 * through m_callbackHelper to the transaction subscribers, and orders are checked by
 * m_pretradeHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using BraneTro.DataSource.Entity;
using BraneTro.DataSource.Pretrade;
using BraneTro.Logging;
using BraneTro.Notification;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    public abstract class TradableHelper : MarketDataHelper, IDataSource, IPortfolioSource, IDisposable
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<TradableHelper>();

        /// <summary>
        /// Orders by id; locked while read or changed.
        /// </summary>
        protected readonly Dictionary<TradeNumber, OrderInfo> m_orders = new Dictionary<TradeNumber, OrderInfo>();
        /// <summary>
        /// Trades by id; locked while read or changed.
        /// </summary>
        protected readonly Dictionary<TradeNumber, TradeWithOwner> m_trades = new Dictionary<TradeNumber, TradeWithOwner>();
        /// <summary>
        /// Balances by account id; also guards the money lists of GetMonies.
        /// </summary>
        protected readonly Dictionary<string, List<BalanceInfo>> m_balances = new Dictionary<string, List<BalanceInfo>>();
        private readonly Dictionary<string, List<IDataSourceSecurity>> m_monies = new Dictionary<string, List<IDataSourceSecurity>>();
        private readonly Dictionary<string, Account> m_accounts = new Dictionary<string, Account>();

        /// <summary>
        /// Guards m_laggedOrders and m_laggedTrades: orders and trades parked while a transaction
        /// without order id may be theirs, in arrival order.
        /// </summary>
        protected readonly object m_laggedLock = new object();
        protected readonly List<OrderInfo> m_laggedOrders = new List<OrderInfo>();
        protected readonly List<TradeWithOwner> m_laggedTrades = new List<TradeWithOwner>();

        protected readonly TradeCallbackHelper m_callbackHelper;
        protected readonly PretradeHelper m_pretradeHelper;

        private readonly object m_cacheLock = new object();
        private IDataSourceCache m_cache;
        private FastDataStorage<CachedOrderInfo, TradeNumber> m_ordersStorage;
        private FastDataStorage<CachedTradeInfo, TradeNumber> m_tradesStorage;
        private TransactionOperations m_transactions;

        private readonly object m_handlersLock = new object();
        private BlockDelegate<OrderInfo> m_orderHandlers;
        private BlockDelegate<TradeWithOwner> m_tradeHandlers;
        private TransactionDelegate m_transactionHandlers;
        private AccountAddedDelegate m_accountHandlers;
        private BalanceDelegate m_balanceHandlers;

        private object m_settings;

        protected TradableHelper(string name, string baseDataFolder, bool isDemo)
        {
            Name = name;
            BaseDataFolder = baseDataFolder;
            IsDemo = isDemo;
            m_callbackHelper = new TradeCallbackHelper(this);
            m_callbackHelper.OperationInfoReceived += info => m_transactionHandlers?.Invoke(info);
            m_pretradeHelper = new PretradeHelper(this);
        }

        #region IDataSource

        public string Name { get; }
        public virtual string VisualName => Name;
        public string BaseDataFolder { get; }
        /// <summary>
        /// The source's own folder under BaseDataFolder.
        /// </summary>
        public string CacheFolder => Path.Combine(BaseDataFolder, Name);
        public bool IsDemo { get; }

        public event SettingsChangedHandler SettingsChanged;
        public event LicensedDataChangedHandler LicensedDataChanged;

        public object Settings
        {
            get => m_settings;
            set
            {
                m_settings = value;
                OnSettingsChanged(value);
            }
        }

        protected virtual void OnSettingsChanged(object value)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises LicensedDataChanged; with flush, also SettingsChanged, so the host stores the
        /// settings that now hold the key.
        /// </summary>
        protected virtual void UpdateLicenseState(bool flush)
        {
            if (flush)
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            LicensedDataChanged?.Invoke(this as ILicensedDataSource);
        }

        public virtual bool IsFeatureSupported(DataSourceFeatures feature) => false;

        public void Dispose()
        {
            OnDispose();
        }

        protected virtual void OnDispose()
        {
        }

        /// <summary>
        /// Shows a message to the user through the INotificator registered in Locator, if any.
        /// </summary>
        protected void RaiseNotifyMessage(NotificationType type, string message, ExpiredTimeType expired)
        {
            LoggerManager.Info(s_log, "[{0}] {1}: {2}", Name, type, message);
            Locator.Current?.GetInstance<INotificator>()?.NotifyApplicationMessage(type, message, Name, 0);
        }

        /// <summary>
        /// Tries to connect again, up to attempts times a second apart, while the connection counts
        /// as lost (Disconnect clears that).
        /// </summary>
        protected void ReConnect(int attempts)
        {
            for (var i = 0; i < attempts && m_lostConnection && !IsConnected; i++)
            {
                Thread.Sleep(1000);
                try
                {
                    Connect();
                }
                catch (Exception ex)
                {
                    LoggerManager.Error(s_log, ex, "[{0}] Reconnect failed.", Name);
                }
            }
        }

        /// <summary>
        /// Also saves the orders, trades and transactions.
        /// </summary>
        protected override void AfterDisconnect()
        {
            base.AfterDisconnect();
            lock (m_cacheLock)
            {
                m_cache?.Save();
            }
        }

        #endregion

        #region Cache of orders, trades and transactions

        /// <summary>
        /// Opens the cache on first use.
        /// </summary>
        private void OpenCache()
        {
            lock (m_cacheLock)
            {
                if (m_cache != null)
                    return;
                m_cache = Locator.Current?.GetInstance<IDataSourceCacheFactory>()?.GetDataSourceCache(Name, CacheFolder)
                          ?? new XmlDataSourceCache(CacheFolder);
                m_ordersStorage = new FastDataStorage<CachedOrderInfo, TradeNumber>(m_cache.OrdersCache);
                m_tradesStorage = new FastDataStorage<CachedTradeInfo, TradeNumber>(m_cache.TradesCache);
                m_transactions = new TransactionOperations(m_cache.TransactionsCache);
                m_transactions.Initialize();
            }
        }

        private TransactionOperations Transactions
        {
            get
            {
                OpenCache();
                return m_transactions;
            }
        }

        /// <summary>
        /// Whether LoadCache expires every cached active order.
        /// </summary>
        protected virtual bool IsOrdersExpiredAlwaysAfterConnect => false;

        /// <summary>
        /// Whether LoadCache also expires cached active orders that expire today.
        /// </summary>
        protected virtual bool IsEqOrdersExpiredAlwaysAfterConnect => false;

        protected virtual void LoadCache(bool setExpiredAlways, bool? setEqExpired = null)
        {
            CheckAndSendOrdersAndTrades(setExpiredAlways, setEqExpired ?? setExpiredAlways);
        }

        /// <summary>
        /// Reads the cached orders and trades into m_orders and m_trades, expires the cached active
        /// orders that can no longer be live (every one with setExpiredAlways, otherwise those that
        /// expired before today, and with setEqExpired those that expire today), drops old and
        /// empty transactions, and sends all orders and trades to the subscribers.
        /// </summary>
        protected void CheckAndSendOrdersAndTrades(bool setExpiredAlways, bool setEqExpired)
        {
            OpenCache();
            var today = DateTimeUtils.Today;
            OrderInfo[] orders;
            TradeWithOwner[] trades;
            lock (m_orders)
            {
                foreach (var cached in m_ordersStorage.GetAll().ToArray())
                {
                    var order = cached.ToOrder(this);
                    if (order.IsActive && (setExpiredAlways || order.ExpirationDate.Date < today || setEqExpired && order.ExpirationDate.Date == today))
                    {
                        order.Status = OrderStatus.Expired;
                        Store(m_ordersStorage, order.Id, c => c.FromOrder(order));
                    }
                    m_orders[order.Id] = order;
                }
                m_transactions.ClearOldAndEmptyTransaction(m_orders);
                orders = m_orders.Values.ToArray();
            }
            lock (m_trades)
            {
                foreach (var cached in m_tradesStorage.GetAll().ToArray())
                {
                    var trade = cached.ToTrade(this);
                    m_trades[trade.Id] = trade;
                }
                trades = m_trades.Values.ToArray();
            }
            UpdateSecurityAfterTradeCacheLoad();
            if (orders.Length > 0)
                m_orderHandlers?.Invoke(this, orders);
            if (trades.Length > 0)
                m_tradeHandlers?.Invoke(this, trades);
        }

        /// <summary>
        /// Called after the cached orders and trades are read, before they are sent.
        /// </summary>
        protected virtual void UpdateSecurityAfterTradeCacheLoad()
        {
        }

        private static void Store<T>(FastDataStorage<T, TradeNumber> storage, TradeNumber id, Action<T> fill) where T : class, ITypeWithId<TradeNumber>
        {
            var item = storage.BeginUpdate(id);
            fill(item);
            storage.EndUpdate(id, item);
        }

        #endregion

        #region Orders, trades and transactions

        public OrderInfo[] Orders
        {
            get
            {
                lock (m_orders)
                {
                    return m_orders.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Opens a transaction for the comment, with no order id yet, and returns its id.
        /// </summary>
        public long NewTransaction(ICommentInfo comment)
        {
            long id = m_callbackHelper.GenerateCommandId();
            var transactions = Transactions;
            var transaction = transactions.BeginUpdate(id);
            comment.CopyCommentTo(transaction.Info);
            transaction.Date = DateTimeUtils.Now;
            transactions.EndUpdate(id, transaction);
            return id;
        }

        /// <summary>
        /// Gives the transaction its order id (a rejected one is dropped, as no order will come),
        /// reports the outcome to the transaction subscribers and lets parked orders and trades
        /// through.
        /// </summary>
        public void UpdateTransaction(TradeNumber id, TradeNumber orderId, string message, bool isRejected, bool isSuccess)
        {
            var transactions = Transactions;
            var transaction = transactions.Get(id);
            if (isRejected)
            {
                transactions.Remove(id);
            }
            else if (transaction != null && !orderId.IsEmpty && transaction.OrderId != orderId)
            {
                transaction.OrderId = orderId;
                transactions.EndUpdate(id, transaction);
            }
            m_callbackHelper.OperationMessageReceived(id, message, !isSuccess, true, orderId, transaction?.Info);
            ProcessLaggedAllOrdersAndTrades(false);
        }

        public bool HasEmptyTransaction() => Transactions.HasEmptyTransaction();

        /// <summary>
        /// The newest transaction of the order, or null.
        /// </summary>
        public CachedTransactionInfo GetTransactionByOrder(TradeNumber orderId) => Transactions.GetByOrderId(orderId);

        /// <summary>
        /// Applies the order: a known order is replaced only when it changed (always with force),
        /// the order is stored when save is set, and the subscribers get it. Returns whether it was
        /// applied.
        /// </summary>
        protected bool AddOrder(OrderInfo order, bool isRestored, bool save, bool force)
        {
            OpenCache();
            lock (m_orders)
            {
                var cached = m_ordersStorage.Get(order.Id);
                if (cached != null && !force && !cached.IsNeedModify(order))
                    return false;
                if (save)
                    Store(m_ordersStorage, order.Id, c => c.FromOrder(order));
                m_orders[order.Id] = order;
            }
            LoggerManager.Debug(s_log, "[{0}] Order {1}{2}", Name, order, isRestored ? " (restored)" : string.Empty);
            m_orderHandlers?.Invoke(this, new[] { order });
            return true;
        }

        /// <summary>
        /// Stores a new trade and gives it to the subscribers; a known trade id is skipped.
        /// </summary>
        protected void AddTrade(TradeWithOwner trade)
        {
            OpenCache();
            lock (m_trades)
            {
                if (m_trades.ContainsKey(trade.Id))
                    return;
                Store(m_tradesStorage, trade.Id, c => c.FromTrade(trade));
                m_trades[trade.Id] = trade;
            }
            LoggerManager.Debug(s_log, "[{0}] Trade {1}", Name, trade);
            m_tradeHandlers?.Invoke(this, new[] { trade });
        }

        /// <summary>
        /// Applies the parked orders of this id, in arrival order.
        /// </summary>
        protected void ProcessLaggedOrders(TradeNumber orderId)
        {
            OrderInfo[] orders;
            lock (m_laggedLock)
            {
                orders = m_laggedOrders.Where(order => order.Id == orderId).ToArray();
                m_laggedOrders.RemoveAll(order => order.Id == orderId);
            }
            foreach (var order in orders)
                AddOrder(order, false, true, false);
        }

        /// <summary>
        /// Applies the parked orders and then the parked trades whose transaction or order is now
        /// known; all of them when all is set or no transaction is left without order id.
        /// </summary>
        protected void ProcessLaggedAllOrdersAndTrades(bool all)
        {
            List<OrderInfo> orders;
            lock (m_laggedLock)
            {
                all = all || !HasEmptyTransaction();
                orders = m_laggedOrders.Where(order => all || GetTransactionByOrder(order.Id) != null).ToList();
                m_laggedOrders.RemoveAll(orders.Contains);
            }
            foreach (var order in orders)
                AddOrder(order, false, true, false);

            List<TradeWithOwner> trades;
            lock (m_laggedLock)
            {
                trades = m_laggedTrades.Where(trade => all || m_orders.ContainsKey(trade.OrderId) || GetTransactionByOrder(trade.OrderId) != null).ToList();
                m_laggedTrades.RemoveAll(trades.Contains);
            }
            foreach (var trade in trades)
                AddTrade(trade);
        }

        public void AttachTradeEvents(BlockDelegate<OrderInfo> orderInfo, BlockDelegate<TradeWithOwner> tradeInfo, TransactionDelegate transactionInfo)
        {
            lock (m_handlersLock)
            {
                m_orderHandlers += orderInfo;
                m_tradeHandlers += tradeInfo;
                m_transactionHandlers += transactionInfo;
            }
            // A new subscriber first gets the orders and trades already known.
            var orders = Orders;
            if (orderInfo != null && orders.Length > 0)
                orderInfo(this, orders);
            TradeWithOwner[] trades;
            lock (m_trades)
            {
                trades = m_trades.Values.ToArray();
            }
            if (tradeInfo != null && trades.Length > 0)
                tradeInfo(this, trades);
        }

        public void DetachTradeEvents(BlockDelegate<OrderInfo> orderInfo, BlockDelegate<TradeWithOwner> tradeInfo, TransactionDelegate transactionInfo)
        {
            lock (m_handlersLock)
            {
                m_orderHandlers -= orderInfo;
                m_tradeHandlers -= tradeInfo;
                m_transactionHandlers -= transactionInfo;
            }
        }

        /// <summary>
        /// Throws DataSourceException while the source is not connected.
        /// </summary>
        protected void CheckOrder(bool isCancel)
        {
            if (!IsConnected)
                throw new DataSourceException($"[{Name}] Can't {(isCancel ? "cancel" : "place")} an order: the data source isn't connected.");
        }

        /// <summary>
        /// Throws DataSourceException for an order without security or account, or with a quantity
        /// that is not positive.
        /// </summary>
        protected void CheckOrder(IDataSourceSecurity security, Account account, bool isBuy, double quantity, ICommentInfoWithPortfolio comment)
        {
            if (security == null)
                throw new DataSourceException($"[{Name}] The order has no security.");
            if (account == null)
                throw new DataSourceException($"[{Name}] The order has no account.");
            if (!(quantity > 0))
                throw new DataSourceException($"[{Name}] Wrong order quantity {quantity}.");
        }

        /// <summary>
        /// Places a fictitious order: it is kept here as an active order and never sent anywhere.
        /// Other types are the business of the source.
        /// </summary>
        public virtual TradeNumber NewOrder(IDataSourceSecurity security, Account account, OrderType type, bool isBuy, double? price, double? slippage, double quantity, ICommentInfoWithPortfolio comment, DateTime endDate, OrderParameters parameters)
        {
            if (!type.IsFictitious())
                throw new NotSupportedException($"[{Name}] Orders of type {type} are not supported.");
            var id = NewTransaction(comment);
            var order = new OrderInfo(new ExtendedOrderInfo(comment) { IsBuy = isBuy, OrderPrice = price ?? 0, OrderType = type, Slippage = slippage })
            {
                Id = id,
                TransitiveId = id,
                Account = account,
                Security = security,
                Quantity = quantity,
                RestQuantity = quantity,
                Date = ServerTime,
                ExpirationDate = endDate,
                OrderType = type,
                Status = OrderStatus.Active,
            };
            UpdateTransaction(id, id, null, false, true);
            AddOrder(order, false, true, false);
            return id;
        }

        /// <summary>
        /// Cancels a fictitious order; other orders are the business of the source.
        /// </summary>
        public virtual void CancelOrder(OrderInfo order, OrderParameters parameters)
        {
            if (!order.OrderType.IsFictitious())
                throw new NotSupportedException($"[{Name}] Orders of type {order.OrderType} are not supported.");
            var cancelled = (OrderInfo)order.Clone();
            cancelled.Status = OrderStatus.Cancelled;
            cancelled.Date = ServerTime;
            AddOrder(cancelled, false, true, false);
        }

        public void CancelOrder(OrderInfo order)
        {
            CancelOrder(order, OrderParameters.None);
        }

        #endregion

        #region Accounts and balances

        public IEnumerable<Account> Accounts
        {
            get
            {
                lock (m_accounts)
                {
                    return m_accounts.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Registers the account and tells the subscribers.
        /// </summary>
        protected void AddAccount(Account account)
        {
            lock (m_accounts)
            {
                m_accounts[account.Id] = account;
            }
            m_accountHandlers?.Invoke(this, account);
        }

        public Account GetAccountOrStub(string accountId)
        {
            lock (m_accounts)
            {
                return accountId != null && m_accounts.TryGetValue(accountId, out var account) ? account : Account.MakeAccountStub(this, accountId);
            }
        }

        public void AttachAccountEvents(AccountAddedDelegate accountAdded, BalanceDelegate balance)
        {
            lock (m_handlersLock)
            {
                m_accountHandlers += accountAdded;
                m_balanceHandlers += balance;
            }
        }

        public void DetachAccountEvents(AccountAddedDelegate accountAdded, BalanceDelegate balance)
        {
            lock (m_handlersLock)
            {
                m_accountHandlers -= accountAdded;
                m_balanceHandlers -= balance;
            }
        }

        /// <summary>
        /// Start of the account's trading session: the server's day.
        /// </summary>
        public virtual DateTime GetAccountSessionStart(string accountId) => ServerTime.Date;

        /// <summary>
        /// The money securities of the account; callers change the list under lock (m_balances).
        /// </summary>
        protected List<IDataSourceSecurity> GetMonies(string accountId)
        {
            lock (m_balances)
            {
                if (!m_monies.TryGetValue(accountId, out var monies))
                    m_monies.Add(accountId, monies = new List<IDataSourceSecurity>());
                return monies;
            }
        }

        private BalanceInfo[] GetBalances(string accountId)
        {
            lock (m_balances)
            {
                return m_balances.TryGetValue(accountId, out var balances) ? balances.ToArray() : new BalanceInfo[0];
            }
        }

        /// <summary>
        /// The account's position in the security, or null.
        /// </summary>
        public BalanceInfo GetBalance(string accountId, IDataSourceSecurity security)
        {
            return GetBalances(accountId).FirstOrDefault(b => b.SecurityId == security?.Id);
        }

        /// <summary>
        /// The account's money balance in the security's currency, else its first money balance;
        /// null when it has none.
        /// </summary>
        public BalanceInfo GetBalanceCurrency(string accountId, IDataSourceSecurity security)
        {
            var monies = GetBalances(accountId).Where(b => b.Security != null && b.Security.IsMoney).ToArray();
            return monies.FirstOrDefault(b => b.SecurityId == security?.Currency) ?? monies.FirstOrDefault();
        }

        /// <summary>
        /// Keeps (or with remove, drops) the balance and tells the subscribers.
        /// </summary>
        public void RaiseBalanceEvent(BalanceInfo info, bool remove)
        {
            lock (m_balances)
            {
                if (!m_balances.TryGetValue(info.AccountId, out var balances))
                    m_balances.Add(info.AccountId, balances = new List<BalanceInfo>());
                balances.Remove(info);
                if (!remove)
                    balances.Add(info);
            }
            m_balanceHandlers?.Invoke(this, info, remove);
        }

        /// <summary>
        /// Tells the subscribers of the account's money balances again.
        /// </summary>
        public void UpdateMoneyBalance(string accountId)
        {
            foreach (var money in GetBalances(accountId).Where(b => b.Security != null && b.Security.IsMoney))
                m_balanceHandlers?.Invoke(this, money, false);
        }

        #endregion
    }
}
