/*
 * Tracks stop, stop-limit and take orders in memory and turns each into a limit order once a trade
 * price meets its condition. New orders go through a background message queue, are acknowledged
 * and then registered, and each registered order subscribes its security's data so NewTrades can
 * test incoming trades under a recursive write lock. A matched order becomes Forwarding and a
 * limit order is placed for it; the transaction update for that limit order retires the watched
 * order, and its report is deferred to a timer that drains a queue of actions. Every status change
 * is handed back through the add-order delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

using BraneTro.Logging;
using BraneTro.Utils;
using BraneTro.Utils.Profiling;

namespace BraneTro.DataSource
{
    public sealed class ConditionalHelper : IDisposable
    {
        /// <summary>
        /// Shared by all instances; every log line is prefixed with the helper's Name so output
        /// from several data sources can be told apart.
        /// </summary>
        private static readonly ILogger s_log = LoggerManager.GetLogger<ConditionalHelper>();
        /// <summary>
        /// Supplies server time, security data, the order list, transaction ids and order
        /// placement, and receives transaction results.
        /// </summary>
        private readonly IConditionalHelperFeedback m_helper;
        /// <summary>
        /// Receives every status change of a conditional order: Active on acceptance, Forwarding on
        /// match, Expired, Failed, Cancelled, or the cloned result once the limit transaction ends.
        /// </summary>
        private readonly AddOrderDelegate m_addOrderDlg;
        /// <summary>
        /// Runs ProcessAddOrder on its own consumer, so NewOrder and NewRelatedOrder return the
        /// transaction id before the order is acknowledged or watched.
        /// </summary>
        private readonly MessageQueue<OrderInfo> m_queue;

        /// <summary>
        /// Recursion is required because RemoveOrder takes the write lock and is called from
        /// AddOrder, NewTrades and CancelOrder while they already hold it.
        /// </summary>
        private readonly ReaderWriterLockSlim m_locker =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Every watched order keyed by its Id: Active orders waiting for a trade, and Forwarding
        /// ones until their limit transaction reports back.
        /// </summary>
        private readonly Dictionary<TradeNumber, OrderInfo> m_orders = new Dictionary<TradeNumber, OrderInfo>();

        /// <summary>
        /// One trade subscription per security; the entry exists only while at least one watched
        /// order uses that security, and RemoveOrder detaches it when the last one goes.
        /// </summary>
        private readonly Dictionary<IDataSourceSecurity, ISecurityData> m_secDatas =
            new Dictionary<IDataSourceSecurity, ISecurityData>();

        /// <summary>
        /// Orders grouped by the trade stream that feeds them, so NewTrades only scans orders of
        /// the security whose trades arrived. Each key in m_secDatas has exactly one list here.
        /// </summary>
        private readonly Dictionary<ISecurityData, List<OrderInfo>> m_sd2Orders =
            new Dictionary<ISecurityData, List<OrderInfo>>();

        /// <summary>
        /// Deferred host reports from TransactionUpdated, run later on the timer thread rather than
        /// on the thread that raised the transaction event.
        /// </summary>
        private readonly ConcurrentQueue<Action> m_transactionsQueue = new ConcurrentQueue<Action>();
        private readonly IThreadingTimerProfiler m_transactionsTimer;
        /// <summary>
        /// Read by NewTrades without taking the lock; while false, incoming trades are ignored
        /// entirely, so orders neither match nor expire.
        /// </summary>
        private bool m_isEnabled = true;

        public bool IsEnabled
        {
            get => m_isEnabled;
            set
            {
                // Only a real change is stored and logged.
                if (m_isEnabled == value) return;
                m_isEnabled = value;
                LoggerManager.Info(s_log, "[{0}.Cond] IsEnabled={1}.", m_helper.Name, m_isEnabled);
            }
        }

        public ConditionalHelper(IConditionalHelperFeedback helper, AddOrderDelegate addOrderDlg)
        {
            Contract.Assert(helper != null);
            m_helper = helper;
            m_addOrderDlg = addOrderDlg;

            // Subscribes to transaction results before existing orders are loaded, so results for
            // orders restored below are not missed.
            m_helper.AttachTradeEvents(null, null, TransactionUpdated);
            // Re-registers the host's existing orders; AddOrder filters them so only Active
            // conditional ones end up watched.
            m_helper.Orders.ForEachToArray(AddOrder);
            LoggerManager.Info(s_log, "[{0}.Cond.UpdateWatchedOrders] Watching to {1} orders.", m_helper.Name,
                m_orders.Count);
            // Created after the restore, so restored orders never pass through ProcessAddOrder and
            // are not acknowledged a second time.
            m_queue = new MessageQueue<OrderInfo>(ProcessAddOrder, true, "ConditionalHelper", ThreadPriority.AboveNormal);

            // The timer callback drains m_transactionsQueue on every tick, with due time and
            // period both set to 1.
            m_transactionsTimer = TimerFactory.CreateThreadingTimer(TransactionUpdateTimer, null, 1, 1);
        }

        public void Dispose()
        {
            // The queue's worker is stopped first, so orders still queued are dropped rather than
            // watched after the maps are emptied. The timer is disposed next, then transaction
            // events are detached, and only then are trade subscriptions dropped and all maps
            // emptied under the write lock.
            m_queue.Dispose();
            m_transactionsTimer.Dispose();
            m_helper.DetachTradeEvents(null, null, TransactionUpdated);
            m_locker.InvokeOnWriteLock(() =>
            {
                m_secDatas.Values.ForEachToArray(sd => sd.Detach(null, NewTrades, null));
                m_secDatas.Clear();
                m_sd2Orders.Clear();
                m_orders.Clear();
            });
        }

        /// <summary>
        /// Callback type used to report an order's current state back to the caller.
        /// </summary>
        public delegate void AddOrderDelegate(OrderInfo order);

        private void AddOrder(OrderInfo order)
        {
            m_locker.InvokeOnWriteLock(() =>
            {
                // Re-adding an Id replaces the earlier entry; that removal can detach the
                // security's trade stream if it held the last order.
                if (m_orders.ContainsKey(order.Id))
                {
                    RemoveOrder(m_orders[order.Id]);
                }

                // The removal above happens before this check, so re-adding an Id as a plain order
                // stops watching it.
                if (order.OrderType == OrderType.Limit ||
                    order.OrderType == OrderType.Market)
                {
                    return; //Raw orders doesn't wait after take/stop conditions
                }

                // Orders dated on or after a fixed cutoff are skipped if they already carry an
                // InternalId or their Id differs from TransitiveId. Orders built by NewOrder and
                // NewRelatedOrder have Id equal to TransitiveId and a default InternalId, so they
                // pass.
                if ((order.Date >= new DateTime(2020, 2, 4)) && (order.InternalId != TradeNumber.Default || order.Id != order.TransitiveId))
                {
                    return; //Restored in Position.AddOrder
                }

                // A Forwarding order found here already had its limit order sent, so it is marked
                // done and, not being Active, is not watched.
                if (order.Status == OrderStatus.Forwarding)
                {
                    order.Status = OrderStatus.TransSuccessfull;
                    order.Date = m_helper.ServerTime;
                }

                // An order still being processed by the server is treated as live and watched.
                if (order.Status == OrderStatus.ServerProcessing)
                {
                    order.Status = OrderStatus.Active;
                }

                if (order.Status != OrderStatus.Active)
                    return;

                // Add, not the indexer: any duplicate Id was removed above, so this cannot
                // collide.
                m_orders.Add(order.Id, order);

                try
                {
                    // The first order for a security creates the subscription; later orders only
                    // join its list.
                    if (!m_secDatas.ContainsKey(order.Security))
                    {
                        var sd = m_helper.GetSecurityData(order.Security);
                        if (sd != null)
                        {
                            m_secDatas.Add(order.Security, sd);
                            sd.Attach(null, NewTrades, null);
                            Debug.Assert(!m_sd2Orders.ContainsKey(sd));
                            m_sd2Orders.Add(sd, new List<OrderInfo>());
                        }
                    }

                    // If GetSecurityData returned null, the lookup throws KeyNotFoundException;
                    // the catch only logs it, and the order stays in m_orders.
                    var ords = m_sd2Orders[m_secDatas[order.Security]];
                    ords.Add(order);
                    LoggerManager.Error(s_log, "[{0}.Cond.RemoveOrder] Order {1} was added to queue.", m_helper.Name, order.Id);
                }
                catch (Exception)
                {
                    LoggerManager.Error(s_log, "[{0}.Cond.AddOrder] Can't attach update to {1}.", m_helper.Name, order.Security);
                }
            });
        }

        private void RemoveOrder(OrderInfo order)
        {
            m_locker.InvokeOnWriteLock(() =>
            {
                // The Id is dropped first, so ContainsOrder reports false even if the per-security
                // cleanup below fails.
                m_orders.Remove(order.Id);

                try
                {
                    var sd = m_secDatas[order.Security];
                    List<OrderInfo> ords = null;

                    try
                    {
                        ords = m_sd2Orders[sd];
                        ords.Remove(order);
                        LoggerManager.Error(s_log, "[{0}.Cond.RemoveOrder] Order {1} was removed from queue.", m_helper.Name, order.Id);
                    }
                    catch (Exception)
                    {
                        LoggerManager.Error(s_log, "[{0}.Cond.RemoveOrder] Can't remove orders for security data {1}.", m_helper.Name, order.Security);
                    }

                    // When the list is missing or now empty, the security is unregistered and its
                    // trade handler detached, keeping m_secDatas and m_sd2Orders in step.
                    if (ords == null || ords.Count == 0)
                    {
                        m_sd2Orders.Remove(sd);
                        m_secDatas.Remove(order.Security);
                        sd.Detach(null, NewTrades, null);
                    }
                }
                catch (Exception)
                {
                    LoggerManager.Error(s_log, "[{0}.Cond.RemoveOrder] Can't find security data {1}.", m_helper.Name, order.Security);
                }
            });
        }

        private void TransactionUpdateTimer(object obj)
        {
            // Runs every queued report in the order it was enqueued; the loop keeps going until
            // the queue is seen empty. A tick that comes while an earlier one is still draining
            // returns at once, so reports never overlap.
            if (!Monitor.TryEnter(m_transactionsQueue))
                return;
            try
            {
                while (!m_transactionsQueue.IsEmpty)
                {
                    if (m_transactionsQueue.TryDequeue(out var action))
                        action();
                }
            }
            finally
            {
                Monitor.Exit(m_transactionsQueue);
            }
        }

        private void TransactionUpdated(TransactionInfo info)
        {
            // Remove and cancel Forwarding orders when transaction are over / Очищаем если транзакция завершена 
            var trId = info.TransactionId;
            // Filled under the lock and reported later through the deferred action, so host calls
            // happen outside the lock.
            var cloned = new List<OrderInfo>();
            int i = 0;
            while (i++ < 2)
            {
                // The transaction id is matched against InternalId, which ProcessMatchedOrders
                // sets to the id of the limit order it placed. That id is written only after
                // m_helper.NewOrder returns, so an update can come in before it is set.
                var forwardedOrders = m_locker.InvokeOnReadLock(() => m_orders.Values.Where(order => order.Status == OrderStatus.Forwarding && order.InternalId == trId).ToList());
                Debug.Assert((forwardedOrders.Count <= 1));
                DsUtils.DebugFormatOnly(s_log, "[{0}.Cond.TransUpd] TransID {1} was updated. There are {2} orders with InternalId={3} at status Forwarding.",
                    m_helper.Name, trId, forwardedOrders.Count, trId);
                foreach (var forwardedOrder in forwardedOrders)
                {
                    // The clone carries the result status and time; the original instance is only
                    // removed from the watch maps.
                    var orderInfo = (OrderInfo)forwardedOrder.Clone();
                    orderInfo.Status = info.IsSuccess ? OrderStatus.TransSuccessfull : OrderStatus.Failed;
                    orderInfo.Date = m_helper.ServerTime;
                    cloned.Add(orderInfo);
                    RemoveOrder(forwardedOrder);
                }

                if (forwardedOrders.Count > 0) break;
                // Reached only when no Forwarding order matched the id yet.
                Thread.Sleep(100);
            }

            m_transactionsQueue.Enqueue(() =>
            {
                // A failure report is delayed by 100 before it is sent; a success is sent at once.
                Thread.Sleep(info.IsSuccess ? 0 : 100);
                foreach (var orderInfo in cloned)
                {
                    // The same Id is given as both transaction ids, with the transaction's message
                    // and success flag, before the order itself is reported.
                    m_helper.UpdateTransaction(orderInfo.Id, orderInfo.Id, info.Message, false,
                        info.IsSuccess);
                    m_addOrderDlg(orderInfo);
                }
            });
        }

        private void NewTrades(ISecurityData data, TradeDataOperation operation, IEnumerable<ITrade> trades)
        {
            // Only additions of new trades are evaluated; other operations on the trade data are
            // ignored.
            if (!IsEnabled || operation != TradeDataOperation.Add)
            {
                return;
            }

            var matched = new List<OrderInfo>();
            var expired = new List<OrderInfo>();

            m_locker.InvokeOnWriteLock(() =>
            {
                if (m_sd2Orders.ContainsKey(data))
                {
                    var orders = m_sd2Orders[data];
                    // Every trade in the batch is tested against this security's orders; an order
                    // matched or expired by one trade is skipped by the later ones.
                    trades.ForEachToArray(trd => ProcessNewTrade(orders, trd, matched, expired));
                }

                foreach (var order in expired)
                {
                    // Removed before the status changes, so RemoveOrder still sees the order as it
                    // was registered.
                    RemoveOrder(order);
                    order.Status = OrderStatus.Expired;
                }

                // When trading is disabled the matches are dropped and the orders stay Active and
                // watched, so a later trade can match them again.
                if (data.FinInfo.IsTradingEnabled)
                {
                    foreach (var order in matched)
                    {
                        // Forwarding keeps the order in m_orders but takes it out of
                        // ProcessNewTrade's Active filter, so it cannot match twice.
                        order.Status = OrderStatus.Forwarding;
                        order.Date = m_helper.ServerTime;
                    }
                }
                else if (matched.Count > 0)
                {
                    LoggerManager.Warn(s_log, "[{0}.Cond.NewTrades] Can't process {1} matched orders because trading for {2} is disabled.",
                        m_helper.Name, matched.Count, data.Security);
                    matched.Clear();
                }
            });

            // Placement and reporting run after the write lock is released, so no host call is
            // made while it is held.
            ProcessMatchedOrders(matched);
            foreach (var expiredOrder in expired)
            {
                LoggerManager.Debug(s_log, "[{0}.Cond.NewTrades] Order {1} is expired.", m_helper.Name, expiredOrder.Id);
                m_addOrderDlg(expiredOrder);
            }
        }

        private void ProcessMatchedOrders(List<OrderInfo> matched)
        {
            foreach (var info in matched)
            {
                LoggerManager.Debug(s_log, "[{0}.Cond.ProcMatched] Order {1} is matched condition. PortfOrdID:{2}",
                    m_helper.Name, info.Id, info.Info.PortfolioOrderId);
                // The Forwarding state is reported before the limit order is placed.
                m_addOrderDlg(info);
                try
                {
                    // The order details are cloned, so switching the type to Limit leaves the
                    // watched order's own details unchanged.
                    var extInfo = (ExtendedOrderInfo)info.Info.Clone();
                    extInfo.OrderType = OrderType.Limit;

                    // The limit price is OrderPrice: set at creation in NewOrder, or at match time
                    // in ProcessNewTrade for take orders. Slippage is passed as 0 because
                    // OrderPrice already includes it.
                    var newLimitId = m_helper.NewOrder(info.Security, info.Account,
                        extInfo.OrderType, extInfo.IsBuy, extInfo.OrderPrice, 0, info.Quantity, extInfo,
                        info.ExpirationDate, OrderParameters.None);
                    // Written under the lock because TransactionUpdated and CancelOrder read
                    // InternalId from other threads.
                    m_locker.InvokeOnWriteLock(() => info.InternalId = newLimitId);

                    LoggerManager.Debug(s_log,
                        "[{0}.Cond.ProcMatched] StopOrderID:{1}; Status:{2}; PortfOrdID:{3} emits limit order LimitTransID:{4}",
                        m_helper.Name, info.Id, info.Status, info.Info.PortfolioOrderId, newLimitId);
                }
                catch (Exception e)
                {
                    // During testing the exception propagates instead of being turned into a
                    // Failed order.
                    if (TestHistoryStorage.IsTesting) throw;
                    LoggerManager.Error(s_log, "[{0}.Cond.ProcMatched] Can't execute condition order. Error {1}",
                        m_helper.Name, e.Message);
                    RemoveOrder(info);
                    info.Status = OrderStatus.Failed;
                    m_addOrderDlg(info);
                }
            }
        }

        private OrderInfo FindLimitOrder(OrderInfo info)
        {
            // The limit order is found by comparing comment info, which the cloned details carry
            // over from the conditional order.
            return m_helper.Orders.Find(order =>
                    order.OrderType == OrderType.Limit && CommonOrderInfoUtils.IsCommentEquals(order.Info, info.Info));
        }

        private static void ProcessNewTrade(IEnumerable<OrderInfo> orders, ITrade trade,
            ICollection<OrderInfo> matched, ICollection<OrderInfo> expired)
        {
            // Only Active orders created before the trade's time are considered, so trades at or
            // before an order's own timestamp never trigger it.
            foreach (var info in orders.Where(info =>
                info.Status == OrderStatus.Active &&
                info.Date < trade.Date &&
                !matched.Contains(info) && !expired.Contains(info)))
            {
                // A trade later than ExpirationDate expires the order instead of testing its
                // price.
                if (trade.Date > info.ExpirationDate)
                {
                    expired.Add(info);
                    continue;
                }

                Debug.Assert(info.Info.StopPrice != null);

                switch (info.OrderType)
                {
                    case OrderType.Stop:
                        // Example: StopPrice 100 matches a trade at 100 or 100.5, not one at 99.9.
                        if (info.Info.StopPrice <= trade.Price)
                        {
                            matched.Add(info);
                        }

                        break;
                    case OrderType.StopLimit:
                        // The opposite test: StopPrice 100 matches a trade at 100 or 99.9, not one
                        // at 100.5.
                        if (info.Info.StopPrice >= trade.Price)
                        {
                            matched.Add(info);
                        }

                        break;
                    case OrderType.Take:
                        Debug.Assert(info.Info.TakePrice != null);
                        // Either price can fire, and the limit price is taken from whichever one
                        // fired, with slippage added for a buy and subtracted for a sell. Missing
                        // slippage counts as 0.
                        if (info.Info.IsBuy)
                        {
                            if (info.Info.StopPrice <= trade.Price)
                            {
                                // Example: StopPrice 105, TakePrice 95, slippage 0.5. A trade at
                                // 106 gives 105.5; a trade at 94 falls to the next branch and
                                // gives 95.5.
                                info.Info.OrderPrice = info.Info.StopPrice.Value + info.Info.Slippage.GetValueOrDefault();
                                matched.Add(info);
                            }
                            else if (info.Info.TakePrice >= trade.Price)
                            {
                                info.Info.OrderPrice = info.Info.TakePrice.Value + info.Info.Slippage.GetValueOrDefault();
                                matched.Add(info);
                            }
                        }
                        else
                        {
                            // Sell side: StopPrice 95, TakePrice 105, slippage 0.5. A trade at 94
                            // gives 94.5; a trade at 106 gives 104.5.
                            if (info.Info.StopPrice >= trade.Price)
                            {
                                info.Info.OrderPrice = info.Info.StopPrice.Value - info.Info.Slippage.GetValueOrDefault();
                                matched.Add(info);
                            }
                            else if (info.Info.TakePrice <= trade.Price)
                            {
                                info.Info.OrderPrice = info.Info.TakePrice.Value - info.Info.Slippage.GetValueOrDefault();
                                matched.Add(info);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Runs on the message queue's thread. The transaction is acknowledged as successful and
        /// the Active order reported before it is registered for trade checks.
        /// </summary>
        private void ProcessAddOrder(OrderInfo orderInfo)
        {
            var transactionId = orderInfo.Id;
            LoggerManager.Debug(s_log, "[{0}.Cond.ProcessAddOrder] Transaction {1} is started to processing. PortfOrdID:{2}", 
                m_helper.Name, transactionId, orderInfo.Info.PortfolioOrderId);
            var success = string.Format("Order {0} waits for condition.", transactionId);
            m_helper.UpdateTransaction(transactionId, transactionId, success, false, true);
            m_addOrderDlg(orderInfo);
            AddOrder(orderInfo);
        }

        public bool ContainsOrder(TradeNumber id)
        {
            return m_locker.InvokeOnReadLock(() => m_orders.ContainsKey(id));
        }

        public long NewOrder(IDataSourceSecurity security, Account account,
            OrderType type, bool isBuy, double price,
            double slippage, double quantity, ICommentInfoWithPortfolio comment, DateTime endDate)
        {
            // A new transaction is opened from the comment; its id becomes the order's Id and
            // TransitiveId and is returned to the caller.
            var transactionId = m_helper.NewTransaction(comment);
            LoggerManager.Debug(s_log, "[{0}.Cond.NewOrder] New transaction {1} for condition order. PortfOrdId:{2}",
                m_helper.Name, transactionId, comment.PortfolioOrderId);

            // The limit price is rounded by the security's rules, while StopPrice keeps the raw
            // price. Example: price 100, slippage 0.2 gives 100.2 for a buy and 99.8 for a sell,
            // before rounding.
            var normPrice = DataSourceSecurityHelper.RoundPrice(security, isBuy ? price + slippage : price - slippage);
            OrderInfo orderInfo =
                new OrderInfo(new ExtendedOrderInfo(comment)
                    { IsBuy = isBuy, OrderPrice = normPrice, StopPrice = price, OrderType = type, Slippage = slippage})
                {
                    Id = transactionId,
                    TransitiveId = transactionId,
                    Account = account,
                    Security = security,
                    Quantity = quantity,
                    RestQuantity = quantity,
                    Date = m_helper.ServerTime,
                    ExpirationDate = endDate,
                    OrderType = type,
                    Status = OrderStatus.Active
                };
            // Only queued here; the order is acknowledged and starts watching later, in
            // ProcessAddOrder.
            m_queue.Enqueue(orderInfo);

            return transactionId;
        }

        public long NewRelatedOrder(IDataSourceSecurity security, Account account,
            bool isBuy, double stopPrice, double takePrice, double? slippage,
            double quantity, ICommentInfoWithPortfolio comment, DateTime endDate)
        {
            var transactionId = m_helper.NewTransaction(comment);
            LoggerManager.Debug(s_log, "[{0}.Cond.NewRelatedOrder] New transaction {1} for related order. PortfOrdId:{2}",
                 m_helper.Name, transactionId, comment.PortfolioOrderId);

            // OrderPrice is left unset here; ProcessNewTrade fills it from the stop or take price
            // once one of them fires. Slippage may be null and then counts as 0.
            OrderInfo orderInfo =
                new OrderInfo(new ExtendedOrderInfo(comment)
                {
                    IsBuy = isBuy,
                    StopPrice = stopPrice,
                    TakePrice = takePrice,
                    Slippage = slippage,
                    OrderType = OrderType.Take
                })
                {
                    Id = transactionId,
                    TransitiveId = transactionId,
                    Account = account,
                    Security = security,
                    Quantity = quantity,
                    RestQuantity = quantity,
                    Date = m_helper.ServerTime,
                    ExpirationDate = endDate,
                    OrderType = OrderType.Take,
                    Status = OrderStatus.Active
                };
            m_queue.Enqueue(orderInfo);
            return transactionId;
        }


        public bool CancelOrder(Order order)
        {
            var o = m_locker.InvokeOnWriteLock(() =>
            {
                // Thrown inside the lock callback, so it reaches the caller and nothing is
                // reported.
                if (!m_helper.IsConnected)
                    throw new DataSourceException($"Can't cancel {order.Id}. Datasource isn't connected!");

                // An unknown Id returns false and reports nothing.
                if (!m_orders.TryGetValue(order.Id, out var oldInfo))
                {
                    LoggerManager.Debug(s_log, "[{0}.Cond.CancelOrder] Order {1} isn't found in the condition helper.",
                        m_helper.Name, order.Id);
                    return (null as OrderInfo, false);
                }

                // Status changes are made on a clone; the watched instance is left as it is.
                oldInfo = (OrderInfo)oldInfo.Clone();
                var result = true;

                if (oldInfo.Status == OrderStatus.Forwarding)
                {
                    // A Forwarding order is only retired once its limit order shows up in the
                    // host's order list. Otherwise the call returns false, and the unchanged clone
                    // is still reported.
                    var limitOrder = FindLimitOrder(oldInfo);
                    if (limitOrder == null)
                    {
                        LoggerManager.Debug(s_log,
                            "[{0}.Cond.CancelOrder] Order {1} is Forwarding but limit order is not presented yet.",
                            m_helper.Name, order.Id);
                        result = false;
                    }
                    else 
                    {
                        RemoveOrder(oldInfo);
                        // The condition part counts as done; the result is true only if the limit
                        // order is already active.
                        oldInfo.Status = OrderStatus.TransSuccessfull;
                        if (!limitOrder.IsActive)
                        {
                            LoggerManager.Debug(s_log,
                                "[{0}.Cond.CancelOrder] Order {1} set to Inactive but limit order {2} is not active yet",
                                m_helper.Name, order.Id, limitOrder.Id);
                            result = false;
                        }
                        else
                        {
                            LoggerManager.Debug(s_log,
                                "[{0}.Cond.CancelOrder] Order {1} set to Inactive and limit order {2} is active",
                                m_helper.Name, order.Id, limitOrder.Id);
                        }
                    }
                }
                else if (oldInfo.Status == OrderStatus.Active)
                {
                    LoggerManager.Debug(s_log, "[{0}.Cond.CancelOrder] Order {1} is Cancelled.", m_helper.Name, order.Id);
                    // Only an Active order that has not yet matched is really cancelled: it is
                    // unwatched and reported as Cancelled at server time.
                    RemoveOrder(oldInfo);
                    oldInfo.Status = OrderStatus.Cancelled;
                    oldInfo.Date = m_helper.ServerTime;
                }
                else
                {
                    LoggerManager.Debug(s_log,
                        "[{0}.Cond.CancelOrder] Order {1} can't be Cancelled because its status is {2}.", m_helper.Name,
                        order.Id, oldInfo.Status);
                    // Any other status returns false; the unchanged clone is still reported below.
                    result = false;
                }

                return (oldInfo, result);
            });

            // The report is made after the write lock is released, and only when the order was
            // found.
            if (o.Item1 != null)
                m_addOrderDlg(o.Item1);

            return o.Item2;
        }
    }
}
