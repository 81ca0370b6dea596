/*
 * Screens one account's outgoing orders against a tree of risk filters and tracks the account's
 * positions and profit from its trades. CheckOrder walks every filter that matches the security
 * and rejects the order through PretradeHelper.MakePretradeError as soon as an enabled rule is
 * broken. Order events fill m_orders, and trade events feed per-security PositionHelper objects.
 * FinInfo updates write the position's balance price and profit back into the account balances. A
 * 500 ms timer cancels active orders older than their validity. Positions are rebuilt from the
 * stored trades on a background work item, and Dispose must be called to detach every event and
 * stop the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;
using BraneTro.DataCommon;
using BraneTro.DataCommon.Pretrade;
using BraneTro.Logging;
using BraneTro.Utils;
using BraneTro.Utils.Profiling;

namespace BraneTro.DataSource.Pretrade
{
	public sealed class PretradeAccountWatcher : IDisposable
    {
        #region Constants and Fields

        private static readonly ILogger s_log = LoggerManager.GetLogger<PretradeAccountWatcher>();

        /// <summary>
        /// Period of the timer that looks for active orders past their OrderValidity.
        /// </summary>
        private const int OrdersCheckIntervalMs = 500;

        private readonly IPortfolioSource m_ds;
        private readonly IPretradeManager m_ptm;
        private readonly PretradeAccount m_pretradeAccount;
        /// <summary>
        /// Set by Initialize from the account's session start; trades at or before it are not
        /// applied to positions, and orders before it are left out of CalcVolume.
        /// </summary>
        private DateTime m_timeSessOpen;
        private readonly ITimerProfiler m_timer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first stats line is logged at once; after that
        /// NewFinInfoHandler logs at most once a minute.
        /// </summary>
        private DateTime m_lastStatsTime;
        /// <summary>
        /// False until Initialize runs and again after a trade cannot be applied; while false,
        /// trades are only stored, GetProfit returns 0 and every FinInfo update asks for a rebuild.
        /// </summary>
        private bool m_isInitialized;
        /// <summary>
        /// Keeps ReinitializePositions to one queued rebuild at a time; set and cleared under
        /// m_initLock.
        /// </summary>
        private bool m_isInitializing;
        /// <summary>
        /// Latest OrderInfo per order id for this account only; a later event for the same id
        /// replaces the entry, and the dictionary is locked on itself.
        /// </summary>
        private readonly Dictionary<TradeNumber, OrderInfo> m_orders = new Dictionary<TradeNumber, OrderInfo>();
        /// <summary>
        /// Filters per security, built on first use and then reused for every later check of that
        /// security.
        /// </summary>
        private readonly Dictionary<IDataSourceSecurity, PretradeFilter[]> m_filtersCache = new Dictionary<IDataSourceSecurity, PretradeFilter[]>();
        /// <summary>
        /// Latest FinInfo per security, written by NewFinInfoHandler on the data threads; the money
        /// rules, position helpers and profit sums read it on others, so it is a concurrent one.
        /// </summary>
        private readonly ConcurrentDictionary<IDataSourceSecurity, FinInfo> m_finInfos = new ConcurrentDictionary<IDataSourceSecurity, FinInfo>();
        /// <summary>
        /// Maps each EstimatedFutures entry of the filter tree to its security so FixLotPrice can
        /// find that security's price.
        /// </summary>
        private readonly Dictionary<BaseData, IDataSourceSecurity> m_data2Sec = new Dictionary<BaseData, IDataSourceSecurity>();
        /// <summary>
        /// Security data already attached to NewFinInfoHandler; prevents a second attach and tells
        /// Dispose what to detach.
        /// </summary>
        private readonly HashSet<ISecurityData> m_secDatas = new HashSet<ISecurityData>();
        /// <summary>
        /// Every trade received, including other accounts' trades and trades before the session, so
        /// Initialize can replay them in date order.
        /// </summary>
        private readonly HashSet<TradeWithOwner> m_trades = new HashSet<TradeWithOwner>();
        /// <summary>
        /// PositionHelper per security, created on demand by GetPositionHelper and cleared by
        /// Initialize; guarded by m_lock.
        /// </summary>
        private readonly Dictionary<IDataSourceSecurity, PositionHelper> m_positions = new Dictionary<IDataSourceSecurity, PositionHelper>();
        private readonly System.Threading.ReaderWriterLockSlim m_lock = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Serializes trade handling, initialization and the m_isInitializing flag; Monitor is
        /// reentrant, so Initialize can call NewTrade while holding it.
        /// </summary>
        private readonly object m_initLock = new object();

        #endregion Constants and Fields

        #region Constructors and Destructors

        public PretradeAccountWatcher(IPretradeManager ptm, IPortfolioSource ds, Account account, PretradeAccount pa)
        {
            m_ptm = ptm;
            m_ds = ds;
            Contract.Assert((account != null));
            Account = account;
            Contract.Assert((pa != null));
            m_pretradeAccount = pa;

            // The timer runs from here on; until order events arrive m_orders is empty, so a tick
            // cancels nothing.
            m_timer = TimerFactory.CreateTimer(OrdersCheckIntervalMs);
            m_timer.Elapsed += TimerOnElapsed;
            m_timer.Enabled = true;

            // Attaches the FinInfo handler for every ticker in the filter tree so prices are known
            // before orders are checked.
            var securities = new HashSet<IDataSourceSecurity>();
            FillSecuritiesForFilter(pa, securities);
            foreach (var security in securities)
            {
                ConnectFinInfo(security);
            }

            // EstimatedFutures entries are resolved through the manager; the HashSet keeps each
            // entry once, so the Add into m_data2Sec sees no duplicate key.
            var addSecurities = new HashSet<BaseData>();
            FillMoneySecuritiesForFilter(pa, addSecurities);
            foreach (var sec in addSecurities)
            {
                var secData = ptm.FindMoneyData(sec);
                if (secData != null)
                {
                    m_data2Sec.Add(sec, secData.Security);
                    ConnectFinInfo(secData);
                }
                else
                {
                    LoggerManager.WarnFormat(s_log, "[Pretrade] Can't find security data {0}", sec);
                }
            }

            // Subscribed last; while m_isInitialized is false, the first trade batch is only
            // stored and then triggers the first rebuild.
            m_ds.AttachTradeEvents(OrderCreatedHandler, NewTrade, null);

            LoggerManager.InfoFormat(s_log, "[PreTrade] Pretrade started for account {0}. Filters:\r\n{1}", Account.VisualName, pa);
        }

        #endregion Constructors and Destructors

        #region Public Properties

        public Account Account { get; }

        #endregion Public Properties

        #region Public methods

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches order, trade and FinInfo handlers and disposes the timer; after this the
        /// watcher gets no more updates.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_ds.DetachTradeEvents(OrderCreatedHandler, NewTrade, null);
                foreach (var sd in m_secDatas)
                {
                    sd.Detach(NewFinInfoHandler);
                }
                m_secDatas.Clear();
                m_timer.Dispose();
            }
        }

        /// <exception cref="PretradeException">Order can not be sent.</exception>
        public void CheckOrder(IDataSourceSecurity security, OrderType type, bool isBuy, double price, double quantity, ICommentInfoWithPortfolio comment)
        {
            // Orders whose signal contains "$Close$" skip every rule, loss limits included, when
            // EnableClosePositionOrders is set.
            if (m_pretradeAccount.EnableClosePositionOrders && comment.Signal != null && comment.Signal.Contains("$Close$"))
            {
                LoggerManager.WarnFormat(s_log, "[PreTrade] Skip order checking because it's close order.", Account.Id);
                return;
            }

            var balanceCurrency = m_ds.GetBalanceCurrency(Account.Id, security);
            if (balanceCurrency == null)
            {
                LoggerManager.WarnFormat(s_log, "[PreTrade] Can't find balance for account {0}.", Account.Id);
            }

            // The relative-loss rule below still tests balanceCurrency for null itself.
            Contract.Assert(balanceCurrency != null);
            // Sum of the current profit of all positions; it is 0 while positions are not
            // initialized, so the loss rules then pass.
            var fullProfit = GetProfit();
            LoggerManager.InfoFormat(s_log, "[PreTrade] Current profit for account {1} is {0}.", fullProfit, Account.VisualName);

            // Dangerous situation of absolute loss value
            if (m_pretradeAccount.AbsoluteLossForDenyOrders.IsEnabled)
            {
                var absoluteLossLimit = m_pretradeAccount.AbsoluteLossForDenyOrders.Value;
                // Example: limit 1000 and profit −1500 give a loss of 1500, which is above 1000,
                // so the order is rejected; a loss of exactly 1000 passes.
                if (-fullProfit > absoluteLossLimit)
                {
                    MakeError("AbsoluteLossForDenyOrders.Header", absoluteLossLimit, -fullProfit);
                }
            }

            // Dangerous situation of relative loss value
            if (balanceCurrency != null && m_pretradeAccount.RelativeLossForDenyOrders.IsEnabled)
            {
                var incomeRest = balanceCurrency.IncomeRest ?? 0.0;
                var relativeLossLimit = m_pretradeAccount.RelativeLossForDenyOrders.Value;
                // Loss as a percentage of IncomeRest. Example: profit −500 on 10000 is −5%, so a
                // 3% limit rejects the order. With IncomeRest missing the divisor is 0: any loss
                // gives an infinite percentage, and zero profit gives NaN, which fails the
                // comparison.
                var relativeLoss = fullProfit / incomeRest * 100.0;
                if (-relativeLoss > relativeLossLimit)
                {
                    MakeError("RelativeLossForDenyOrders.Header", relativeLossLimit, -relativeLoss);
                }
            }

            // Holds the matching ticker and every group that encloses it, out to the account
            // itself, and each rule below is tested against each of them, so a group's limits
            // count orders from all of its tickers.
            var secFilters = GetFilters(security).ToArray();
            if (secFilters.Length == 0)
            {
                PretradeHelper.MakePretradeError(string.Format(m_ptm.GetMessage("NoFilterForSecurity"), security), Account.VisualName);
            }

            // Check filters
            foreach (var filter in secFilters)
            {
                // Time intervals
                var serverTime = m_ds.ServerTime.TimeOfDay;
                var dayOfWeek = m_ds.ServerTime.DayOfWeek;
                // Intervals are blocked windows. An active interval whose time of day contains the
                // server time, with its end excluded, rejects the order when its day type matches.
                // Example: WorkDays 10:00–10:05 rejects Tuesday 10:02 but passes Saturday 10:02
                // and Tuesday 10:05.
                foreach (var timeinterval in filter.TimeIntervals)
                {
                    if (!timeinterval.IsActive) continue;
                    if (serverTime >= timeinterval.BeginTime && serverTime < timeinterval.EndTime)
                    {
                        var it = timeinterval.IntervalType;
                        // SpecificDate compares only the date part of the server time.
                        if (it == IntervalType.SpecificDate && m_ds.ServerTime.Date == timeinterval.SpecificDate) MakeError("TimeIntervals");

                        if (dayOfWeek == DayOfWeek.Monday && (it == IntervalType.Monday || it == IntervalType.WorkDays)) MakeError("TimeIntervals");
                        if (dayOfWeek == DayOfWeek.Tuesday && (it == IntervalType.Tuesday || it == IntervalType.WorkDays)) MakeError("TimeIntervals");
                        if (dayOfWeek == DayOfWeek.Wednesday && (it == IntervalType.Wednesday || it == IntervalType.WorkDays)) MakeError("TimeIntervals");
                        if (dayOfWeek == DayOfWeek.Thursday && (it == IntervalType.Thursday || it == IntervalType.WorkDays)) MakeError("TimeIntervals");
                        if (dayOfWeek == DayOfWeek.Friday && (it == IntervalType.Friday || it == IntervalType.WorkDays)) MakeError("TimeIntervals");
                        if (dayOfWeek == DayOfWeek.Saturday && (it == IntervalType.Saturday || it == IntervalType.Weekend)) MakeError("TimeIntervals");
                        if (dayOfWeek == DayOfWeek.Sunday && (it == IntervalType.Sunday || it == IntervalType.Weekend)) MakeError("TimeIntervals");
                    }
                }

                // Correct sell buy
                if (isBuy && !filter.IsEnabledOrderBuy)
                {
                    MakeError("EnabledOrderBuy");
                }
                if (!isBuy && !filter.IsEnabledOrderSell)
                {
                    MakeError("EnabledOrderSell");
                }

                // Order type
                if (filter.IsEnabledOrderFilters)
                {
                    // Order types are restricted only when IsEnabledOrderFilters is set, and types
                    // other than these four are not checked.
                    if (type == OrderType.Limit && !filter.IsEnabledOrderLimit)
                    {
                        MakeError("IsEnabledOrderLimit");
                    }
                    if (type == OrderType.Market && !filter.IsEnabledOrderByMarket)
                    {
                        MakeError("IsEnabledOrderByMarket");
                    }
                    if (type == OrderType.StopPrice && !filter.IsEnabledOrderCondFall)
                    {
                        MakeError("IsEnabledOrderCondFall");
                    }
                    if (type == OrderType.TakeProfit && !filter.IsEnabledOrderCondGrowth)
                    {
                        MakeError("IsEnabledOrderCondGrowth");
                    }
                }

                // One Order Volume
                if (filter.OrderRestrictionAbsoluteVolumeOfContracts.IsEnabled && quantity > filter.OrderRestrictionAbsoluteVolumeOfContracts.Value)
                {
                    // Compares the single order's quantity with the limit; a quantity equal to the
                    // limit passes.
                    MakeError("OrderRestrictionAbsoluteVolumeOfContracts.Details", filter.OrderRestrictionAbsoluteVolumeOfContracts.Value, quantity);
                }

                // Number of orders per time interval
                if (filter.OrderMaxAmountPerInterval.IsEnabled)
                {
                    // Value is the window in seconds and Value2 the allowed count. Orders of every
                    // state that fall inside the window are counted, and >= leaves room for the
                    // new one. Example: window 60 and count 5 with 5 orders in the last minute
                    // reject a sixth.
                    var current = m_ds.ServerTime;
                    var interval = filter.OrderMaxAmountPerInterval.Value;
                    var count = filter.OrderMaxAmountPerInterval.Value2;
                    var orders = SelectOrders(filter).Where(ord => ord.Date.AddSeconds(interval) > current);
                    var c = orders.Count();
                    LoggerManager.DebugFormat(s_log, "[Pretrade] orders count per interval {0}", c);
                    if (c >= count)
                    {
                        MakeError("OrderMaxAmountPerInterval.Details", count, c);
                    }
                }

                // Volume of orders per selected interval
                if (filter.OrderRestrictionMaxVolumePerInterval.IsEnabled)
                {
                    // Sums Quantity of the orders inside the window and adds the new quantity.
                    // Example: window 60 and max 100, with 70 already placed, reject an order of
                    // 40 because 110 is above 100.
                    var current = m_ds.ServerTime;
                    var interval = filter.OrderRestrictionMaxVolumePerInterval.Value;
                    var volume = filter.OrderRestrictionMaxVolumePerInterval.Value2;
                    var orders = SelectOrders(filter).Where(ord => ord.Date.AddSeconds(interval) > current);
                    var q = orders.Sum(ord => ord.Quantity);
                    LoggerManager.DebugFormat(s_log, "[Pretrade] orders volume interval {0}", q);
                    var totalQua = q + quantity;
                    if (totalQua > volume)
                    {
                        MakeError("OrderRestrictionMaxVolumePerInterval.Details", volume, totalQua);
                    }
                }

                // Absolute price deviation
                if (filter.AbsolutePriceValue.IsEnabled)
                {
                    var avgPrice = filter.AbsolutePriceValue.Value;
                    // Value is the centre price and Value2 a number of ticks, scaled by the
                    // security's tick at this price. Example: centre 100 and 5 ticks of 0.01 allow
                    // 99.95 to 100.05.
                    var deviation = filter.AbsolutePriceValue.Value2 * security.GetTick(price);
                    if (price > avgPrice + deviation || price < avgPrice - deviation)
                    {
                        MakeError("AbsolutePriceDeviation", avgPrice, deviation, price);
                    }
                }

                // Relative price value
                if (filter.RelativePriceValue.IsEnabled)
                {
                    var deviation = filter.RelativePriceValue.Value2;
                    var avgPrice = filter.RelativePriceValue.Value;
                    // Value2 is a percentage of the centre price Value. Example: 100 with 2 allows
                    // 98 to 102.
                    if (price > avgPrice * (1.0 + deviation / 100.0) || price < avgPrice * (1.0 - deviation / 100.0))
                    {
                        MakeError("RelativePriceDeviation", avgPrice, deviation, price);
                    }
                }

                var balance = m_ds.GetBalance(Account.Id, security);
                // RealRest is the current position and IncomeRest the position at the session's
                // start, both turned into lots, as is the new order's quantity; a missing balance
                // counts as 0. Example: RealRest 30 with LotSize 10 is 3 lots.
                var currentInLots = (balance?.RealRest ?? 0.0) / security.LotSize;
                var incomingInLots = (balance?.IncomeRest ?? 0.0) / security.LotSize;
                var orderInLots = quantity / security.LotSize;

                // Maximum Position
                if (filter.PositionMaxIntradayInMomentLong.IsEnabled & isBuy)
                {
                    // Current long position plus the new order. Example: 3 lots held and a buy of
                    // 4 give 7, which a limit of 5 rejects.
                    var volume = currentInLots + orderInLots;
                    var max = filter.PositionMaxIntradayInMomentLong.Value;
                    if (volume > max)
                    {
                        MakeError("PositionMaxIntradayInMomentLong.Details", max, volume);
                    }
                }

                if (filter.PositionMaxIntradayInMomentShort.IsEnabled && !isBuy)
                {
                    // The position is negated, so a short counts as positive. Example: −3 lots and
                    // a sell of 2 give 5.
                    var volume = -currentInLots + orderInLots;
                    var max = filter.PositionMaxIntradayInMomentShort.Value;
                    if (volume > max)
                    {
                        MakeError("PositionMaxIntradayInMomentShort.Details", max, volume);
                    }
                }

                if (filter.PositionMaxIntradayAccumulateLong.IsEnabled & isBuy)
                {
                    var ordsBuy = SelectOrders(filter).Where(ord => ord.Info.IsBuy);
                    var q = CalcVolume(ordsBuy);
                    // Opening position plus this session's buy volume (filled part of executed
                    // orders, full size of active ones) plus the new order.
                    var volume = incomingInLots + q + orderInLots;
                    var max = filter.PositionMaxIntradayAccumulateLong.Value;
                    if (volume > max)
                    {
                        MakeError("PositionMaxIntradayAccumulateLong.Details", max, volume);
                    }
                }

                if (filter.PositionMaxIntradayAccumulateShort.IsEnabled && !isBuy)
                {
                    var ordsSell = SelectOrders(filter).Where(ord => !ord.Info.IsBuy);
                    var q = CalcVolume(ordsSell);
                    // Negated opening position plus this session's sell volume plus the new order.
                    var volume = -incomingInLots + q + orderInLots;
                    var max = filter.PositionMaxIntradayAccumulateShort.Value;
                    if (volume > max)
                    {
                        MakeError("PositionMaxIntradayAccumulateShort.Details", max, volume);
                    }
                }

                // SummaryVolume
                if (filter.SummaryVolumeBuy.IsEnabled & isBuy)
                {
                    var ordsBuy = SelectOrders(filter).Where(ord => ord.Info.IsBuy);
                    var q = CalcVolume(ordsBuy);
                    // Only this session's buy order volume and the new order count here; the held
                    // position does not.
                    var volume = q + orderInLots;
                    var max = filter.SummaryVolumeBuy.Value;
                    if (volume > max)
                    {
                        MakeError("SummaryVolumeBuy.Details", max, volume);
                    }
                }

                if (filter.SummaryVolumeSell.IsEnabled && !isBuy)
                {
                    var ordsSell = SelectOrders(filter).Where(ord => !ord.Info.IsBuy);
                    var q = CalcVolume(ordsSell);
                    var volume = q + orderInLots;
                    var max = filter.SummaryVolumeSell.Value;
                    if (volume > max)
                    {
                        MakeError("SummaryVolumeSell.Details", max, volume);
                    }
                }

                // Summary Volume
                if (filter.SummaryVolume.IsEnabled)
                {
                    var ordsAll = SelectOrders(filter);
                    // Volume of both sides this session plus the new order, whatever its side.
                    var q = CalcVolume(ordsAll);
                    var volume = q + orderInLots;
                    var max = filter.SummaryVolume.Value;
                    if (volume > max)
                    {
                        MakeError("SummaryVolume.Details", max, volume);
                    }
                }

                // Net Volume
                if (filter.NetVolume.IsEnabled)
                {
                    var orders = SelectOrders(filter).ToArray();
                    var buyVol = CalcVolume(orders.Where(ord => ord.Info.IsBuy));
                    buyVol += isBuy ? orderInLots : 0.0;
                    var sellVol = CalcVolume(orders.Where(ord => !ord.Info.IsBuy));
                    sellVol += !isBuy ? orderInLots : 0.0;
                    // Absolute difference of the session's buy and sell volumes with the new order
                    // added to its side. Example: buys 10, sells 4 and a new sell of 3 give 3.
                    var volume = Math.Abs(buyVol - sellVol);
                    var max = filter.NetVolume.Value;
                    if (volume > max)
                    {
                        MakeError("NetVolume.Details", max, volume);
                    }
                }

                // The money-based and cumulative rules apply only once a FinInfo has arrived for
                // the security; until then they are skipped.
                if (m_finInfos.ContainsKey(security))
                {
                    if (filter.PositionVolumeLong.IsEnabled & isBuy)
                    {
                        var volume = currentInLots + orderInLots;
                        var finInfo = m_finInfos[security];
                        // Lot value is the buy deposit, or the last or previous price when the
                        // deposit is zero, times LotSize and then the futures price if one is
                        // configured. Example: deposit 1500 and LotSize 1 with 2 lots held and a
                        // buy of 3 give 5 × 1500 = 7500.
                        var lotPrice = DoubleUtil.IsZero(finInfo.BuyDeposit) ? (finInfo.LastPrice ?? finInfo.PrevPrice ?? 0.0) : (finInfo.BuyDeposit ?? 0.0);
                        lotPrice *= security.LotSize;
                        lotPrice = FixLotPrice(filter, lotPrice);

                        var volumeInMoney = volume * lotPrice;

                        var max = filter.PositionVolumeLong.Value;
                        if (volumeInMoney > max)
                        {
                            MakeError("PositionVolumeLong.Details", max, volumeInMoney);
                        }
                    }

                    if (filter.PositionVolumeShort.IsEnabled && !isBuy)
                    {
                        var volume = -currentInLots + orderInLots;

                        var finInfo = m_finInfos[security];
                        // The short side falls back only to LastPrice; with no last price the lot
                        // value is 0, so volumeInMoney is 0 and the rule passes.
                        var lotPrice = DoubleUtil.IsZero(finInfo.SellDeposit) ? (finInfo.LastPrice ?? 0.0) : (finInfo.SellDeposit ?? 0.0);
                        lotPrice *= security.LotSize;
                        lotPrice = FixLotPrice(filter, lotPrice);

                        var volumeInMoney = volume * lotPrice;
                        var max = filter.PositionVolumeShort.Value;
                        if (volumeInMoney > max)
                        {
                            MakeError("PositionVolumeShort.Details", max, volumeInMoney);
                        }
                    }

                    if (filter.PositionCumulativeVolumeLong.IsEnabled & isBuy)
                    {
                        // Same lot count as the in-moment long rule, but checked only when FinInfo
                        // for the security is known.
                        var volume = currentInLots + orderInLots;
                        var max = filter.PositionCumulativeVolumeLong.Value;
                        if (volume > max)
                        {
                            MakeError("PositionCumulativeVolumeLong.Details", max, volume);
                        }
                    }

                    if (filter.PositionCumulativeVolumeShort.IsEnabled && !isBuy)
                    {
                        // Same negated lot count as the in-moment short rule, checked only when
                        // FinInfo is known.
                        var volume = -currentInLots + orderInLots;
                        var max = filter.PositionCumulativeVolumeShort.Value;
                        if (volume > max)
                        {
                            MakeError("PositionCumulativeVolumeShort.Details", max, volume);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Multiplies a lot value by the last (or previous) price of the filter's EstimatedFutures
        /// security when that security and its FinInfo are known; otherwise returns it unchanged.
        /// Example: 10 × 50 = 500; a futures security with no price gives 0.
        /// </summary>
        private double FixLotPrice(PretradeFilter filter, double lotPrice)
        {
            if (m_data2Sec.ContainsKey(filter.EstimatedFutures))
            {
                var futuresSec = m_data2Sec[filter.EstimatedFutures];
                if (m_finInfos.ContainsKey(futuresSec))
                {
                    var info = m_finInfos[futuresSec];
                    var price = info.LastPrice ?? info.PrevPrice ?? 0.0;
                    lotPrice *= price;
                }
            }
            return lotPrice;
        }

        private void Initialize()
        {
            lock (m_initLock)
            {
                // The session start is reloaded before replay, so only trades after the new
                // session start are applied.
                m_timeSessOpen = m_ds.GetAccountSessionStart(Account.Id);
                // Clearing m_trades is required: NewTrade skips any trade already in the set, so
                // without it the replay would apply nothing.
                var trades = m_trades.OrderBy(t => t.Date).ToArray();
                m_trades.Clear();

                m_lock.InvokeOnWriteLock(m_positions.Clear);

                LoggerManager.DebugFormat(s_log, "[PreTrade] Initializing for acc {0}. Trades: {1}", Account.VisualName, trades.Length);

                // Set before the replay so NewTrade applies the trades. If a trade fails, NewTrade
                // resets it to false, and its call to ReinitializePositions returns early because
                // m_isInitializing is still true; the next trade or FinInfo event starts the
                // rebuild again.
                m_isInitialized = true;
                NewTrade(m_ds, trades);
            }
        }

        private void NewTrade(ITradeSource ds, IList<TradeWithOwner> infos)
        {
            lock (m_initLock)
            {
                foreach (var info in infos)
                {
                    // Duplicates are dropped, and every new trade is stored before filtering so a
                    // later rebuild can replay it.
                    if (m_trades.Contains(info)) continue;
                    m_trades.Add(info);

                    if (m_isInitialized)
                    {
                        // Only this account's trades after the session start change positions; the
                        // trade's security is attached so prices for it start to arrive.
                        if (Equals(info.Account, Account) && info.Date > m_timeSessOpen)
                        {
                            ConnectFinInfo(info.Security);
                            var ph = GetPositionHelper(info.Security);
                            // A helper needs a FinInfo for the security; without one, positions
                            // are marked stale, and this and the later trades are only stored for
                            // the replay.
                            if (ph == null)
                            {
                                LoggerManager.DebugFormat(s_log, "[PreTrade] Can't process trade {0}. No fin info for {1}", info.Id, info.Security);
                                m_isInitialized = false;
                                continue;
                            }
                            // Quantity is signed in lots: buys positive, sells negative.
                            ph.ProcessTrade(info.Date, info.Price, info.QuantityInLots * (info.IsBuy ? 1 : -1), info.Commission);
                            LoggerManager.DebugFormat(s_log, "[PreTrade] Trade {0} processed. Incoming = {1}, Current = {2} Profit = {3} BalancedPrice = {4}", info.Id, ph.Income, ph.Current, ph.GetCurrentProfit(m_finInfos[info.Security]), ph.BalancePrice);
                        }
                    }
                }
            }
            // Runs outside m_initLock; ReinitializePositions takes the lock itself and queues the
            // rebuild.
            if (!m_isInitialized)
            {
                ReinitializePositions();
            }
        }

        private void OrderCreatedHandler(ITradeSource ds, IEnumerable<OrderInfo> infos)
        {
            lock (m_orders)
            {
                // Events for other accounts are ignored, and an order seen again overwrites its
                // earlier state under the same id.
                infos.Where(info => Equals(info.Account, Account)).ForEachToArray(
                    info => m_orders[info.Id] = info);
                LoggerManager.DebugFormat(s_log, "[PreTrade] Orders list contains {0} orders for account {1}.", m_orders.Count, Account.VisualName);
            }
        }

        private void NewFinInfoHandler(ISecurityData data, FinInfo info)
        {
            var sec = data.Security;
            // Stored first, so GetPositionHelper below finds a FinInfo and cannot return null.
            m_finInfos[sec] = info;

            if (!m_isInitialized)
            {
                ReinitializePositions();
                return;
            }

            var balance = m_ds.GetBalance(Account.Id, sec);
            if (balance != null)
            {
                var ph = GetPositionHelper(sec);
                // A change in the session opening price is treated as a new session, and positions
                // are rebuilt instead of updated; a missing open price counts as 0, as in PositionHelper.
                if (DoubleUtil.AreDiffCheckZero(ph.IncomePrice, info.OpenPrice))
                {
                    LoggerManager.DebugFormat(s_log, "[PreTrade] Restart new session for security {2} old incoming={0} new={1}", ph.IncomePrice, info.OpenPrice, info.Security);
                    ReinitializePositions();
                    return;
                }
                // Writes the position's balance price and current profit into the account's
                // balance for this security.
                balance.BalancePrice = ph.BalancePrice;
                balance.PlCalc = ph.GetCurrentProfit(info);

                var now = DateTime.Now;
                if ((now - m_lastStatsTime).TotalMinutes > 1)
                {
                    LoggerManager.DebugFormat(s_log, "[PreTrade] Stats for acc {0} security = {5}. Incoming = {1}, Current = {2} Profit = {3} BalancedPrice = {4}", Account.Id, ph.Income, ph.Current, ph.GetCurrentProfit(m_finInfos[sec]), ph.BalancePrice, sec);
                    m_lastStatsTime = now;
                }
            }

            // The currency balance gets the profit summed over all positions.
            balance = m_ds.GetBalanceCurrency(Account.Id, sec);
            if (balance != null)
            {
                balance.PlCalc = GetProfit();
            }
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            var toCancel = new HashSet<OrderInfo>();
            SelectCancelOrders(m_pretradeAccount, toCancel);
            // Cancellation is tried only while the data source is ready; orders still active are
            // selected again on the next tick.
            if (toCancel.Count > 0 && m_ds.IsReady)
            {
                LoggerManager.InfoFormat(s_log, "[PreTrade] Try to cancel {0} orders for account {1}.", toCancel.Count, Account.VisualName);
                try
                {
                    // An exception ends this tick's cancellations and is only logged.
                    toCancel.ForEachToArray(ord => m_ds.CancelOrder(ord));
                }
                catch (Exception ex)
                {
                    LoggerManager.Error(s_log, ex.Message, ex);
                }
            }
        }

        private void SelectCancelOrders(PretradeFilter filter, HashSet<OrderInfo> toCancel)
        {
            var fg = filter as PretradeGroup;
            // Children are searched first, and the HashSet keeps an order once even when a ticker
            // and its group both select it.
            fg?.Items.ForEachToArray(f => SelectCancelOrders(f, toCancel));

            if (filter.OrderValidity.IsEnabled)
            {
                var time = m_ds.ServerTime;
                var interval = filter.OrderValidity.Value;
                var selOrds = SelectOrders(filter).Where(ord => ord.IsActive);
                // Example: validity 30 cancels an active order placed 45 seconds ago by server
                // time.
                selOrds.Where(ord => (time - ord.Date).TotalSeconds > interval).ForEachToArray(ord => toCancel.Add(ord));
            }
        }

        /// <summary>
        /// Looks up the helper under the read lock, then creates it under the write lock after
        /// checking again, so concurrent callers share one helper. Returns null when no FinInfo is
        /// known; the balance passed to the helper may be null.
        /// </summary>
        private PositionHelper GetPositionHelper(IDataSourceSecurity sec)
        {
            var ph = m_lock.InvokeOnReadLock(() =>
             {
                 PositionHelper helper;
                 m_positions.TryGetValue(sec, out helper);
                 return helper;
             });

            if (ph != null) return ph;
            if (!m_finInfos.TryGetValue(sec, out var fi)) return null;

            m_lock.InvokeOnWriteLock(delegate
            {
                if (m_positions.TryGetValue(sec, out ph)) return;
                ph = new PositionHelper(m_ds.GetBalance(Account.Id, sec), fi);
                m_positions.Add(sec, ph);
            });

            return ph;
        }

        /// <summary>
        /// Attaches the FinInfo handler once per security data and records it for Dispose.
        /// </summary>
        private void ConnectFinInfo(ISecurityData data)
        {
            if (!m_secDatas.Contains(data))
            {
                m_secDatas.Add(data);
                data.Attach(NewFinInfoHandler);
            }
        }

        /// <summary>
        /// Resolves the security's data; without it only a warning is logged and no prices will
        /// arrive for it.
        /// </summary>
        private void ConnectFinInfo(IDataSourceSecurity sec)
        {
            var data = m_ds.GetSecurityData(sec);
            if (data != null)
            {
                ConnectFinInfo(data);
            }
            else
            {
                LoggerManager.WarnFormat(s_log, "[Pretrade] Can't find security data {0}", sec);
            }
        }

        /// <summary>
        /// Collects the securities of every ticker under the filter and returns an array copy taken
        /// under the lock, so callers can enumerate without holding it.
        /// </summary>
        private IEnumerable<OrderInfo> SelectOrders(PretradeFilter filter)
        {
            var securities = new HashSet<IDataSourceSecurity>();
            FillSecuritiesForFilter(filter, securities);
            lock (m_orders)
            {
                return
                    m_orders
                        .Values
                        .Where(ord => securities.Contains(ord.Security))
                        .ToArray();
            }
        }

        /// <summary>
        /// Computes the filter list once per security and caches it; locked because checks can run
        /// on several threads.
        /// </summary>
        private IEnumerable<PretradeFilter> GetFilters(IDataSourceSecurity security)
        {
            lock (m_filtersCache)
            {
                PretradeFilter[] filters;
                if (!m_filtersCache.TryGetValue(security, out filters))
                {
                    filters = GetFilters(security, m_pretradeAccount).ToArray();
                    m_filtersCache.Add(security, filters);
                }
                return filters;
            }
        }

        /// <summary>
        /// Yields matching tickers (by Name) from the innermost groups outward, then the group
        /// itself when anything under it matched. Example: account → group G → ticker X gives X, G,
        /// account for X, and nothing for a security no ticker names.
        /// </summary>
        private IEnumerable<PretradeFilter> GetFilters(IDataSourceSecurity security, PretradeGroup @group)
        {
            var found = false;
            foreach (var item in @group.Items)
            {
                var pretradeGroup = item as PretradeGroup;
                if (pretradeGroup != null)
                {
                    var filters = GetFilters(security, pretradeGroup);
                    foreach (var filter in filters)
                    {
                        yield return filter;
                        found = true;
                    }
                }
                else
                {
                    if (item.Name == security.Name)
                    {
                        yield return item;
                        found = true;
                    }
                }
            }
            if (found)
            {
                yield return @group;
            }
        }

        /// <summary>
        /// Groups recurse; other non-ticker filters add nothing; each ticker adds its security
        /// looked up by id, and it must belong to this data source.
        /// </summary>
        private void FillSecuritiesForFilter(PretradeFilter filter, HashSet<IDataSourceSecurity> securities)
        {
            var pretradeGroup = filter as PretradeGroup;
            if (pretradeGroup != null)
            {
                pretradeGroup.Items.ForEachToArray(f => FillSecuritiesForFilter(f, securities));
            }
            else
            {
                var pretradeTicker = filter as PretradeTicker;
                if (pretradeTicker == null) return;
                var data = pretradeTicker.SecurityData;
                Contract.Assert(m_ds != null, "(m_ds==null)?");
                Contract.Assert(data != null, "(data==null)?");
                Contract.Assert(data.DataSourceName == m_ds.Name, "(data.DataSourceName!=m_ds.Name)? data.DataSourceName:" + data.DataSourceName + "; m_ds.Name:" + m_ds.Name);
                securities.Add(m_ds.GetSecurityById(data.SecurityId));
            }
        }

        private void FillMoneySecuritiesForFilter(PretradeFilter filter, HashSet<BaseData> securities)
        {
            var pretradeGroup = filter as PretradeGroup;
            if (pretradeGroup != null)
            {
                pretradeGroup.Items.ForEachToArray(f => FillMoneySecuritiesForFilter(f, securities));
            }
            // Unlike the ticker walk, every node, group or not, contributes its EstimatedFutures
            // when that entry has a security id.
            if (!string.IsNullOrEmpty(filter.EstimatedFutures.SecurityId))
            {
                securities.Add(filter.EstimatedFutures);
            }
        }

        /// <summary>
        /// Returns 0 with a warning until initialized; otherwise sums each helper's current profit
        /// using its security's FinInfo, which is present because a helper is only created when one
        /// exists.
        /// </summary>
        private double GetProfit()
        {
            if (!m_isInitialized)
            {
                LoggerManager.WarnFormat(s_log, "[Pretrade] Can't calc profit for acc {0} because it's not initialized!", Account.VisualName);
                return 0.0;
            }

            return
                m_lock.InvokeOnReadLock(() =>
                    m_positions.Sum(ph => ph.Value.GetCurrentProfit(m_finInfos[ph.Key])));
        }

        private double CalcVolume(IEnumerable<OrderInfo> orders)
        {
            // Counts only orders placed in this session: filled part for executed orders, full
            // size for active ones, all in lots. Example: executed order of 100 with 40 left and
            // LotSize 10 adds 6.
            var activeOrders = orders.Where(ord => ord.Date >= m_timeSessOpen).ToArray();
            var executed = activeOrders.Where(ord => ord.IsExecuted).Sum(ord => ((ord.Quantity - ord.RestQuantity) / ord.Security.LotSize));
            var active = activeOrders.Where(ord => ord.IsActive).Sum(ord => (ord.Quantity / ord.Security.LotSize));
            return executed + active;
        }

        /// <summary>
        /// FormattedOrderError3 receives the rule text, testValue, value and then testShift, so the
        /// shift is the fourth argument.
        /// </summary>
        private void MakeError(string msgId, double testValue, double testShift, double value)
        {
            var msg = m_ptm.GetMessage(msgId);
            msg = string.Format(m_ptm.GetMessage("FormattedOrderError3"), msg, testValue, value, testShift);
            PretradeHelper.MakePretradeError(msg, Account.Name);
        }

        /// <summary>
        /// FormattedOrderError2 receives the rule text, the limit and the value found.
        /// </summary>
        private void MakeError(string msgId, double testValue, double value)
        {
            var msg = m_ptm.GetMessage(msgId);
            msg = string.Format(m_ptm.GetMessage("FormattedOrderError2"), msg, testValue, value);
            PretradeHelper.MakePretradeError(msg, Account.Name);
        }

        private void MakeError(string msgId)
        {
            var msg = m_ptm.GetMessage(msgId);
            msg = string.Format(m_ptm.GetMessage("FormattedOrderError"), msg);
            PretradeHelper.MakePretradeError(msg, Account.Name);
        }

        /// <summary>
        /// Does nothing until the data source is ready, and queues at most one rebuild at a time on
        /// a long-running work item.
        /// </summary>
        private void ReinitializePositions()
        {
            if (m_ds.IsReady)
            {
                lock (m_initLock)
                {
                    if (m_isInitializing) return;
                    m_isInitializing = true;
                    AppUtils.QueueUserWorkItem(ProcessReinitializing, TaskCreationOptions.LongRunning);
                }
            }
        }

        private void ProcessReinitializing()
        {
            try
            {
                Initialize();
            }
            finally
            {
                // Cleared in finally, so a failed Initialize does not block later rebuilds.
                lock (m_initLock)
                {
                    m_isInitializing = false;
                }
            }
        }

        #endregion
    }
}
