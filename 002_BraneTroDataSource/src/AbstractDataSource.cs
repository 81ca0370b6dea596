/*
 * Base connector that ties a saved securities cache, a trades cache and two background message
 * queues to the connection lifecycle. Initialize creates the trades cache and the queues, loads
 * the cached security records, turns each one into a SecurityHelper through MakeSecurityImpl, and
 * then loads orders. Connect and DoDisconnect move ConnectionState through the connecting,
 * synchronizing and disconnecting states. Every disconnect path ends in AfterDisconnect, which
 * saves securities and flushes trades. Orders and trades are applied on queue threads under one
 * lock. Trades wait for pending orders, and both are parked as lagged while an empty transaction
 * has no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    using Microsoft.Extensions.Logging;
    using BraneTro.Logging;
    using BraneTro.Notification;

    public abstract class AbstractDataSource<T> : BaseMultiLicensedDataSource
        where T : BaseSecurity, new()
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<AbstractDataSource<T>>();
        /// <summary>
        /// Guards m_securitiesCache while it is loaded, saved or updated by MakeSecurity.
        /// </summary>
        protected readonly object m_securitiesLock = new object();
        protected readonly BaseSecurities<T> m_securitiesCache = new BaseSecurities<T>();
        /// <summary>
        /// Keyed by trade-place id; it starts with the default place and grows as MakeSecurityImpl
        /// meets new ones.
        /// </summary>
        protected readonly Dictionary<string, TradePlace> m_tradePlaces = new Dictionary<string, TradePlace>();
        protected TradeInfoCache m_allTrades;

        private readonly string m_cacheName;
        private readonly TradePlace m_defTradePlace;
        private readonly object m_ordersLock = new object();
        /// <summary>
        /// Null until Initialize creates them, which is why OnDispose disposes them with a null
        /// check.
        /// </summary>
        private MessageQueue<OrderInfo> m_ordersInfoQueue;
        private MessageQueue<TradeWithOwner> m_tradesInfoQueue;
        /// <summary>
        /// When true, an active order that is not pending cancel is passed to AddOrder with its
        /// last argument set to true.
        /// </summary>
        protected virtual bool ActiveAlwaysProcessed => false;

        protected AbstractDataSource(string name, string tpName)
            : this(name, tpName, AppPath.LocalDataFolder)
        {
        }

        protected AbstractDataSource(string name, string tpName, string baseDataFolder)
            :
            base(name, baseDataFolder)
        {
            // For a connector named "Foo" this gives "FooCache", and the trades cache becomes
            // "FooCacheTrades".
            m_cacheName = name + "Cache";

            // The default trade place uses tpName as both its id and its name.
            m_defTradePlace = new TradePlace(this, tpName, tpName, true);

            m_tradePlaces.Add(tpName, m_defTradePlace);
        }

        public string CacheName => m_cacheName;

        protected virtual bool ExpireAllSecuritiesOnLoad => false;

        /// <summary>
        /// Order matters: MakeSecurityImpl clears Expired on every helper it builds, so marking all
        /// securities expired must come after the helpers are made.
        /// </summary>
        protected virtual void LoadSecurities()
        {
            m_securitiesCache.Load(CacheFolder);

            // Makes LastPrice and PrevPrice for HistoryData.GetOldPrice
            m_securitiesCache.ForEachToArray(MakeSecurity);

            if(ExpireAllSecuritiesOnLoad)
                m_securities.ForEach(sec => ((SecurityHelper)sec).Expired = true);
        }

        /// <summary>
        /// Returns false only when the base initialization fails; an error while loading securities
        /// is logged and Initialize still returns true.
        /// </summary>
        public override bool Initialize()
        {
            if (!base.Initialize())
                return false;

            m_allTrades = new TradeInfoCache(m_cacheName + "Trades", BaseDataFolder);
            // Each queue calls its handler on its own named worker, for example "Foo-Orders", at
            // AboveNormal priority.
            m_ordersInfoQueue = new MessageQueue<OrderInfo>(ProcessOrderInfo, true, Name + "-Orders", ThreadPriority.AboveNormal);
            m_tradesInfoQueue = new MessageQueue<TradeWithOwner>(ProcessAddTrade, true, Name + "-Trades", ThreadPriority.AboveNormal);

            lock (m_securitiesLock)
            {
                try
                {
                    LoadSecurities();
                }
                catch (Exception ex)
                {
                    LoggerManager.Error(s_log, ex, "Initialization of {Name} is failed!", Name);
                }
            }

            // Orders are loaded after securities, so the order data can refer to helpers that
            // already exist.
            LoadCache(IsOrdersExpiredAlwaysAfterConnect, IsEqOrdersExpiredAlwaysAfterConnect);

            OnAfterLoadOrders();

            return true;
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            m_ordersInfoQueue?.Dispose();
            m_tradesInfoQueue?.Dispose();
        }

        #region IDataSource Members

        protected virtual void OnAfterLoadOrders()
        {
        }

        /// <summary>
        /// Does nothing when already connected. m_isConnecting stays set for the whole attempt so
        /// that DoDisconnect waits for it to finish. If the attempt throws after the link came up,
        /// the state becomes Lost and teardown runs before the exception is rethrown.
        /// </summary>
        public override void Connect()
        {
            if (IsConnected)
                return;

            ConnectionState = DSConnectionState.Connecting;

            try
            {
                m_isConnecting = true;

                WaitForConnect();
                BeforeConnect();
            }
            catch (Exception ex)
            {
                LoggerManager.Error(s_log, "[" + Name + "] Exception while connecting: " + ex.Message);

                if (IsConnected)
                {
                    ConnectionState = DSConnectionState.Lost;
                    BeforeDisconnect();
                }
                throw;
            }
            finally
            {
                m_isConnecting = false;
            }
        }

        /// <summary>
        /// Volatile because DoDisconnect polls it from another thread while Connect runs.
        /// </summary>
        private volatile bool m_isConnecting = false;
        /// <summary>
        /// Set while a disconnect waits for a running connect, so code inside the connect can see
        /// it through IsShouldBeDisconnected.
        /// </summary>
        private volatile bool m_shouldBeDisconnected = false;

        public bool IsShouldBeDisconnected => m_shouldBeDisconnected;

        /// <summary>
        /// When not connected, the only action is turning Lost into Disconnected. Otherwise the
        /// method polls every 100 ms until any running Connect ends, then tears down the
        /// connection. If teardown fails, the state is left as Lost and the exception is rethrown.
        /// </summary>
        protected override void DoDisconnect()
        {
            if (!IsConnected)
            {
                if (ConnectionState == DSConnectionState.Lost)
                    ConnectionState = DSConnectionState.Disconnected;
                return;
            }
            try
            {
                m_shouldBeDisconnected = true;
                while (m_isConnecting)
                    Thread.Sleep(100);
            }
            finally
            {
                m_shouldBeDisconnected = false;
            }

            ConnectionState = DSConnectionState.Disconnecting;

            try
            {
                BeforeDisconnect();
            }
            catch (Exception)
            {
                ConnectionState = DSConnectionState.Lost;
                throw;
            }
        }

        /// <summary>
        /// Moves to Synchronizing before AfterConnect, because SetConnected only advances from that
        /// state. On failure it sets BadConnectionState and runs AfterDisconnect, so caches are
        /// still saved, then rethrows to Connect.
        /// </summary>
        protected virtual void BeforeConnect()
        {
            ConnectionState = DSConnectionState.Synchronizing;
            try
            {
                AfterConnect();
            }
            catch (Exception e)
            {
                LoggerManager.Error(s_log, e.Message, e);
                ConnectionState = DSConnectionState.BadConnectionState;
                AfterDisconnect();
                throw;
            }
        }

        /// <summary>
        /// Ignored when not connected. Otherwise it marks the link Lost, optionally shows a
        /// temporary error, and then tears down and calls ReConnect(5) on a long-running background
        /// task, so the caller is not blocked.
        /// </summary>
        protected void SetBrokenState(string errorMsg = null)
        {
            if (!IsConnected)
                return;
            ConnectionState = DSConnectionState.Lost;
            if (errorMsg != null)
            {
                RaiseNotifyMessage(
                            NotificationType.Error,
                            errorMsg,
                            ExpiredTimeType.Temporary
                );
            }

            // Переконектиться
            AppUtils.QueueUserWorkItem(() =>
            {
                m_lostConnection = true;
                BeforeDisconnect();
                ReConnect(5);
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// AfterDisconnect runs even when the source was no longer connected, so caches are always
        /// saved.
        /// </summary>
        protected virtual void BeforeDisconnect()
        {
            if (IsConnected)
                ConnectionState = DSConnectionState.Disconnected;
            AfterDisconnect();
        }

        /// <summary>
        /// Runs on every disconnect path, including a failed synchronization: it saves the
        /// securities cache to CacheFolder and flushes and clears the trades cache.
        /// </summary>
        protected override void AfterDisconnect()
        {
            base.AfterDisconnect();
            FlushSecurities();
            m_allTrades.FlushAndClear(true);
        }

        private void FlushSecurities()
        {
            lock (m_securitiesLock)
            {
                m_securitiesCache.Save(CacheFolder);
            }
        }

        #endregion IDataSource Members

        #region ISecuritiesInfo Members

        public override IDataSourceTradePlace GetTradePlaceById(string id)
        {
            m_tradePlaces.TryGetValue(id, out var res);
            return res;
        }

        /// <summary>
        /// Returns every registered trade place, including those added by MakeSecurityImpl.
        /// </summary>
        public override IEnumerable<IDataSourceTradePlace> GetTradePlaces(bool onlyAllowedTrade)
        {
            return m_tradePlaces.Values;
        }

        public override ISecurityData GetSecurityData(IDataSourceSecurity security)
        {
            return security != null ? GetSecurityData(security.Id) : null;
        }

        /// <summary>
        /// Memoizes one data object per symbol under m_secDatas. An unknown symbol returns null and
        /// is not stored, so a later call tries again.
        /// </summary>
        private ISecurityData GetSecurityData(string symbol)
        {
            lock (m_secDatas)
            {
                if (m_secDatas.ContainsKey(symbol))
                {
                    return m_secDatas[symbol];
                }

                var sec = (SecurityHelper)GetSecurityById(symbol);
                if (sec == null) return null;

                var value = MakeSecurityData(sec);
                m_secDatas.Add(symbol, value);
                return value;
            }
        }
        #endregion ISecuritiesInfo Members

        protected abstract SecDataHelper MakeSecurityData(SecurityHelper sec);

        #region MakeSecurity

        protected IDataSourceSecurity MakeCurrency(string name, int decimals, string accId, string fullName = null)
        {
            // For example, 2 decimals give a tick of 0.01.
            double tick = Math.Pow(10.0, -decimals);
            return MakeCurrency(name, accId, fullName, tick, decimals);
        }

        /// <summary>
        /// Returns the currency already in the account's money list with this id; otherwise it
        /// creates one whose Tick and LotTick both equal tick and adds it. Holding m_balances keeps
        /// two callers from adding the same currency twice.
        /// </summary>
        protected IDataSourceSecurity MakeCurrency(string name, string accId, string fullName, double tick, int decimals)
        {
            lock (m_balances)
            {
                var monies = GetMonies(accId);
                var res = monies.FirstOrDefault(sec => sec.Id == name);
                if (res != null)
                    return res;
                var currency = new Security
                {
                    ActiveType = ActiveType.Currency,
                    Name = name,
                    Currency = name,
                    Id = name,
                    FullName = fullName ?? name,
                    Decimals = decimals,
                    Tick = tick,
                    LotTick = tick,
                    IsMoney = true,
                };

                monies.Add(currency);
                return currency;
            }
        }

        private void MakeSecurity(T s)
        {
            MakeSecurityImpl(s);
        }

        /// <summary>
        /// An empty trade place maps to the default one, and an unknown one is created and
        /// registered. An existing helper with the same id is reused and overwritten; otherwise a
        /// new one is made. A zero Tick is derived from Decimals, so 8 decimals give 1e-8. Name
        /// falls back to Id when InternalId is null.
        /// </summary>
        protected virtual SecurityHelper MakeSecurityImpl(T s)
        {
            var tradePlace = m_defTradePlace;
            var secTP = s.TradePlace;
            if (!string.IsNullOrEmpty(secTP))
            {
                tradePlace = (TradePlace)GetTradePlaceById(secTP);
                if (tradePlace == null)
                {
                    tradePlace = new TradePlace(this, secTP, secTP, true);
                    m_tradePlaces[secTP] = tradePlace;
                }
            }

            var security = (SecurityHelper)m_securities.GetSecurityById(s.Id) ?? MakeEmptySecurityHelper();

            security.ActiveType = GetActiveType(s);
            security.Currency = GetActiveCurrency(s);

            security.Id = s.Id;
            security.Name = s.InternalId ?? s.Id;
            security.FullName = s.Name ?? s.Id;
            security.TradePlace = tradePlace;

            security.Tick = DoubleUtil.IsZero(s.Tick) ? Math.Pow(10d, -s.Decimals) : s.Tick;
            security.LotTick = s.LotTick;
            security.LotSize = s.LotSize;

            security.Decimals = s.Decimals;
            security.Expired = false;
            m_securities.Add(security);
            return security;
        }

        protected virtual SecurityHelper MakeEmptySecurityHelper() => new SecurityHelper();

        /// <summary>
        /// Defaults that derived connectors override for non-currency instruments.
        /// </summary>
        protected virtual ActiveType GetActiveType(T s) => ActiveType.Currency;

        protected virtual string GetActiveCurrency(T s) => "BTC";

        /// <summary>
        /// Updates the cached record first and then rebuilds its helper. The default tick of 0 lets
        /// MakeSecurityImpl derive it, so 4 decimals give 0.0001.
        /// </summary>
        protected void MakeSecurity(string pairname, int decimals, double lotTick = 1, int lotSize = 1, double tick = 0)
        {
            lock (m_securitiesLock)
            {
                var security = m_securitiesCache.BeginUpdate(pairname);

                security.Decimals = decimals;
                security.Tick = tick;
                security.LotTick = lotTick;
                security.LotSize = lotSize;

                m_securitiesCache.EndUpdate(pairname, security);

                MakeSecurity(security);
            }
        }
        #endregion

        #region OrderInfo and TradeInfo events impl

        /// <summary>
        /// Returns at once; ProcessOrderInfo applies the order on the queue's worker.
        /// </summary>
        public void AddOrderInfo(OrderInfo orderInfo)
        {
            LoggerManager.Debug(s_log, $"Add orderInfo {orderInfo.Id}");
            m_ordersInfoQueue.Enqueue(orderInfo);
        }

        /// <summary>
        /// Only advances from Synchronizing. It blocks until queued orders are applied, so orders
        /// received during synchronization are in place before the state becomes Synchronized.
        /// </summary>
        protected void SetConnected()
        {
            if (ConnectionState != DSConnectionState.Synchronizing)
                return;

            WaitOrderUpdates();

            ConnectionState = DSConnectionState.Synchronized;
        }

        protected void WaitOrderUpdates()
        {
            m_ordersInfoQueue.WaitForEmpty();
        }

        /// <summary>
        /// Runs on the orders queue under m_ordersLock. An active or executed order with no
        /// transaction, while an empty transaction exists, is parked as lagged and lagged
        /// processing is retried. Otherwise lagged orders for this id are handled first, then the
        /// order itself is applied.
        /// </summary>
        private void ProcessOrderInfo(OrderInfo orderInfo)
        {
            lock (m_ordersLock)
            {
                if ((orderInfo.IsActive || orderInfo.IsExecuted) && HasEmptyTransaction() && GetTransactionByOrder(orderInfo.Id) == null) // дополнительная проверка
                {
                    LoggerManager.Debug(s_log, "[{0}] Order {1} is placed to lagged", Name, orderInfo.Id);
                    lock (m_laggedLock)
                        m_laggedOrders.Add(orderInfo);
                    ProcessLaggedAllOrdersAndTrades(false);
                }
                else
                {
                    ProcessLaggedOrders(orderInfo.Id);
                    AddOrder(orderInfo, false, true, ActiveAlwaysProcessed && orderInfo.IsActive && orderInfo.Status != OrderStatus.PendingCancel);
                }
            }
        }

        public virtual void AddTradeInfo(TradeWithOwner trade)
        {
            LoggerManager.Debug(s_log, $"Add tradeInfo {trade.Id}");
            m_tradesInfoQueue.Enqueue(trade);
        }

        /// <summary>
        /// Yields until the orders queue is empty, so a trade's order is normally applied first.
        /// Under the same lock, the trade is parked as lagged while an empty transaction exists and
        /// neither a known order nor a transaction matches its OrderId.
        /// </summary>
        private void ProcessAddTrade(TradeWithOwner trade)
        {
            while (!m_ordersInfoQueue.IsEmpty)
            {
                Thread.Sleep(0);
            }
            lock (m_ordersLock)
            {
                if (HasEmptyTransaction() &&
                    !m_orders.ContainsKey(trade.OrderId) &&
                    GetTransactionByOrder(trade.OrderId) == null) // дополнительная проверка
                {
                    LoggerManager.Debug(s_log, "[{0}] place trade to lagged {1}:{2}", Name, trade.Id, trade.OrderId);
                    lock (m_laggedLock)
                        m_laggedTrades.Add(trade);
                }
                else
                {
                    AddTrade(trade);
                }
            }
        }

        #endregion OrderInfo and TradeInfo events impl

        #region Dispose and License checker impl
        /// <summary>
        /// Gives an empty list when CreateLicenseChecker returns null, as it does by default, and a
        /// single checker otherwise.
        /// </summary>
        protected override IList<ILicenseChecker> CreateLicenseCheckers()
        {
            var licensed = CreateLicenseChecker();
            var license = new List<ILicenseChecker>();
            if (licensed != null)
                license.Add(licensed);
            return license;
        }

        protected virtual ILicenseChecker CreateLicenseChecker() => null;

        #endregion Dispose and License checker impl
    }
}
