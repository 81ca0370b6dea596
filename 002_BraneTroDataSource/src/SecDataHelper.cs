/*
 * Keeps one instrument's trade ticks in a shared per-day cache and turns them into price bars and
 * subscriber events. Live trades go through MakeNewTrade, which decides whether each trade is
 * appended, inserted, replaced or dropped as a duplicate. History batches go through
 * MakeHistoryTrades, which splits them by day and splices them over any trades they overlap. Each
 * day's list is changed only under a lock on that list. GetBars reads today's list and older days
 * through GetTrades and can finish a long range on a worker thread. The Fire methods push FinInfo,
 * trades and order book snapshots to the subscribers held by the base class.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using BraneTro.DataCommon;
    using JetBrains.Annotations;
    using BraneTro.Logging;
    using BraneTro.Utils;

    public abstract class SecDataHelper : SecDataSubscriptionHelper, IConnectableSecurityData
    {
        /// <summary>
        /// One logger shared by all instances and derived classes.
        /// </summary>
        protected static readonly ILogger s_log = LoggerManager.GetLogger<SecDataHelper>();
        #region Constants
        /// <summary>
        /// Upper bound on how many past days GetTrades loads in one call, however far back
        /// startTime lies.
        /// </summary>
        internal const int MaxDaysTicksScan = 1000;
        /// <summary>
        /// Trade dates are expected to have a year above this; the Make*Trade methods only check it
        /// with asserts.
        /// </summary>
        public const int FirstValidYear = 1900;
        #endregion Constants

        #region Fields
        private readonly IDataSource m_dataSource;
        private readonly SecurityHelper m_security;
        private readonly ITradeInfoCache m_allTrades;
        /// <summary>
        /// Set on the first FireFinInfoUpdated, even with no subscribers, so that Attach can at
        /// once hand the current FinInfo to a late subscriber.
        /// </summary>
        private bool m_finInfoExist;
        /// <summary>
        /// Set under a tick list lock whenever a trade is stored and cleared on connect. It is
        /// volatile because HaveNewTrades reads it without a lock.
        /// </summary>
        private volatile bool m_haveNewTrades;
        /// <summary>
        /// Counter for trade numbers made by the auto-numbered MakeNewTrade. Zero means "not seeded
        /// yet". It is reset to zero on disconnect and reseeded from the last cached trade.
        /// </summary>
        private long m_lastGeneratedZeroTradeNum;
        /// <summary>
        /// Reset to MaxValue whenever the set of trade subscribers goes from empty to non-empty or
        /// back to empty.
        /// </summary>
        protected DateTime m_firstTradeDateOfSubscription = DateTime.MaxValue;
        #endregion Fields

        #region Constructors
        protected SecDataHelper(IDataSource dataSource, SecurityHelper security, ITradeInfoCache allTradesCache)
        {
            m_dataSource = dataSource;
            m_security = security;
            m_allTrades = allTradesCache;
            // Preloads today's trades into the cache and discards the result. It must stay after
            // the field assignments because it uses m_allTrades and m_security.
            GetAllTradesForSecurity();
        }

        #endregion Constructors

        #region Public - Override methods
        public override string ToString()
        {
            return $"Ds={m_dataSource.Name}, Security={m_security}";
        }
        #endregion


        #region For SecuritiesManager
        public delegate void ConnectDelegate(SecDataHelper helper);

        public event ConnectDelegate AfterConnect;

        public virtual void OnAfterConnect()
        {
            // Cleared before subscribers run, so the flag only reports trades stored after this
            // connect.
            m_haveNewTrades = false;
            AfterConnect?.Invoke(this);
        }

        public event ConnectDelegate AfterDisconnect;

        public virtual void OnAfterDisconnect()
        {
            // Uses the same lock as GetQueueElements, so a snapshot is never copied while the book
            // is being emptied.
            lock (m_security.Locker)
            {
                m_security.BuyData.Clear();
                m_security.SellData.Clear();
            }

            // Forces the next auto-numbered trade to reseed from the last cached trade number.
            m_lastGeneratedZeroTradeNum = 0;
            // Subscribers are told to clear their book only after the local book is empty.
            FireClearQueueData();
            AfterDisconnect?.Invoke(this);
        }

        public bool HaveNewTrades => m_haveNewTrades;
        #endregion

        /// <summary>
        /// Numbers the trade itself and delegates with no open interest and findById false by
        /// default. The counter is read and incremented inside the lock of the trade's day list.
        /// </summary>
        public ITrade MakeNewTrade(DateTime date, double price, double qty, bool? directionBuy, bool clearOld = false, bool findById = false)
        {
            var tickList = PreloadTrades(date);
            lock (tickList)
            {
                // Seeding example: if the day's last trade has TradeNo 500, the counter becomes
                // 501 and the increment below hands out 502. The first generated number is
                // therefore the last number plus two. Later calls just count up from there.
                if (m_lastGeneratedZeroTradeNum == 0 && tickList.Count > 0)
                {
                    var lastTrade = tickList.Last();
                    var id = (long)lastTrade.TradeNo;
                    m_lastGeneratedZeroTradeNum = id + 1;
                }

                long tradeId = ++m_lastGeneratedZeroTradeNum;
                return MakeNewTrade((TradeNumber)tradeId, date, price, qty, null, directionBuy, clearOld, findById);
            }
        }

        /// <summary>
        /// Shortcut that always matches by id and takes open interest from FinInfo, if it has one.
        /// </summary>
        public ITrade MakeNewTrade(TradeNumber id, DateTime date, double price, double qty, bool? directionBuy, bool clearOld)
        {
            return MakeNewTrade(id, date, price, qty, null, directionBuy, clearOld, true);
        }

        /// <summary>
        /// Maps a null direction to None. An explicit open interest wins; otherwise the current
        /// FinInfo value is used; if neither exists, the field keeps its default.
        /// </summary>
        public ITrade MakeNewTrade(TradeNumber id, DateTime date, double price, double qty, double? openInterest, bool? directionBuy, bool clearOld, bool findById)
        {
            var trade = new TradeInfo
            {
                Date = date,
                Price = price,
                Quantity = qty,
                TradeNo = id,
                Direction = directionBuy.HasValue ? (directionBuy.Value ? TradeDirection.Buy : TradeDirection.Sell) : TradeDirection.None,
            };
            if (openInterest.HasValue)
            {
                trade.OpenInterest = openInterest.Value;
            }
            else if (FinInfo.OpenInterest.HasValue)
            {
                trade.OpenInterest = FinInfo.OpenInterest.Value;
            }
            return MakeNewTrade(trade, findById, clearOld);
        }

        /// <summary>
        /// Stores a live trade in its day's list and returns the stored object. Under the list lock
        /// it picks a position. It appends when nothing needs reordering, drops the trade as a
        /// duplicate, replaces a trade with the same id, inserts it earlier, or with clearOld cuts
        /// the list at that point. Afterwards any still-zero quote fields are filled from FinInfo.
        /// </summary>
        public ITrade MakeNewTrade(TradeInfo info, bool findById, bool clearOld)
        {
            var id = info.TradeNo;
            var date = info.Date;
            Debug.Assert(date.Year > FirstValidYear);

            var tickList = PreloadTrades(date);
            // The cache is marked modified before the lock and even when the trade turns out to be
            // a duplicate.
            m_allTrades.MarkAsModified();

            lock (tickList)
            {
                m_haveNewTrades = true;

                var pos = -1;

                TradeInfo lastTrade;
                DateTime dateLastTrade;
                if (tickList.Count > 0)
                {
                    lastTrade = tickList.Last();
                    // A zero-quantity trade is only placed by position when its id is below the
                    // generated counter. Example: with the counter at 502, a zero-quantity trade
                    // numbered 502 skips the search and is appended.
                    if (!DoubleUtil.IsZero(info.Quantity) || m_lastGeneratedZeroTradeNum > (long)info.TradeNo)
                    {
                        dateLastTrade = lastTrade.Date;
                        // Only a trade no later than the list's last trade can need a position
                        // other than the end.
                        if (lastTrade.Date >= date)
                        {
                            if (findById)
                            {
                                if (lastTrade.TradeNo == id)
                                {
                                    pos = tickList.Count - 1;
                                    if (DoubleUtil.AreClose(lastTrade.Price, info.Price) &&
                                        DoubleUtil.AreClose(lastTrade.Quantity, info.Quantity))
                                    {
                                        // Same id, price and quantity as the last trade: the
                                        // existing object is returned, the list is left unchanged
                                        // and the FinInfo fill below is skipped.
                                        return lastTrade;
                                    }
                                }
                                else if (lastTrade.TradeNo >= id)
                                {
                                    var day = date.Date;
                                    // Finds the first trade on a later day, or with an id at or
                                    // above the new one. If there is none, FindIndex gives -1 and
                                    // the trade is appended.
                                    pos = tickList.FindIndex(tr => tr.Date.Date > day || tr.TradeNo >= id);
                                }
                            }
                            else if (dateLastTrade >= date)
                            {
                                // Without id matching, the trade goes before the first strictly
                                // later trade. Trades with equal timestamps therefore keep their
                                // arrival order.
                                pos = tickList.FindIndex(tr => tr.Date > date);
                            }
                        }
                    }

                    // clearOld treats everything from pos onward as stale. Example: 10 trades and
                    // pos 7 removes 3 trades. Resetting pos makes the new trade be appended at
                    // index 7.
                    if (pos >= 0 && clearOld)
                    {
                        var countForRemove = tickList.Count - pos;
                        var msg = $"[{DataSource.Name}] '{Security}' mydate={tickList[tickList.Count - 1].Date} newdate={date}. " +
                            $"Should be clear {countForRemove} trades. " +
                            $"findById={findById} id={id} before={pos}/{tickList.Count}";
                        LoggerManager.Debug(s_log, msg);
                        tickList.RemoveRange(pos, countForRemove);
                        pos = -1;
                    }
                }

                if (pos < 0)
                {
                    tickList.Add(info);
                }
                else
                {
                    // The chosen position is expected to be on the same day as the new trade.
                    Debug.Assert(tickList[pos].Date.DayOfYear == info.Date.DayOfYear);

                    // Same id means an update: the new object replaces the old one but keeps the
                    // old ask and bid values wherever the new ones are zero.
                    if (tickList[pos].TradeNo == id)
                    {
                        var oldinfo = tickList[pos];

                        if (DoubleUtil.IsZero(info.AskPrice))
                            info.AskPrice = oldinfo.AskPrice;

                        if (DoubleUtil.IsZero(info.BidPrice))
                            info.BidPrice = oldinfo.BidPrice;

                        if (DoubleUtil.IsZero(info.AskQty))
                            info.AskQty = oldinfo.AskQty;

                        if (DoubleUtil.IsZero(info.BidQty))
                            info.BidQty = oldinfo.BidQty;

                        tickList[pos] = info;
                    }
                    else
                    {
                        // Different id: the trade goes in front of pos and later trades shift
                        // right.
                        tickList.Insert(pos, info);
                    }
                }

                // Quote fields still zero are taken from FinInfo. Ask size prefers SellSqty, then
                // AskSize, then 0. StepPrice is always overwritten, with 1 when FinInfo has none,
                // and Volatility falls back to 1.
                info.AskQty = DoubleUtil.IsZero(info.AskQty) ? FinInfo.SellSqty ?? FinInfo.AskSize ?? 0 : info.AskQty;
                info.AskPrice = DoubleUtil.IsZero(info.AskPrice) ? FinInfo.Ask ?? 0 : info.AskPrice;
                info.BidQty = DoubleUtil.IsZero(info.BidQty) ? FinInfo.BuySqty ?? FinInfo.BidSize ?? 0 : info.BidQty;
                info.BidPrice = DoubleUtil.IsZero(info.BidPrice) ? FinInfo.Bid ?? 0 : info.BidPrice;
                info.StepPrice = FinInfo.StepPrice ?? 1d;
                info.Volatility = DoubleUtil.IsZero(info.Volatility) ? FinInfo.Volatility ?? 1d : info.Volatility;
                info.TheoreticalPrice = DoubleUtil.IsZero(info.TheoreticalPrice) ? FinInfo.TheoreticalPrice ?? 0 : info.TheoreticalPrice;

                return info;
            }
        }

        /// <summary>
        /// History variant of the live path with no duplicate check and no clearOld. It searches
        /// for a position only when the last cached trade is strictly later and has an id at or
        /// above the new one. It sets only StepPrice from FinInfo and leaves the quote fields as
        /// they are.
        /// </summary>
        private ITrade MakeHistoryTrade(TradeInfo info)
        {
            var id = info.TradeNo;
            var date = info.Date;
            Debug.Assert(date.Year > FirstValidYear);

            var tickList = PreloadTrades(date);
            m_allTrades.MarkAsModified();

            lock (tickList)
            {
                m_haveNewTrades = true;

                var pos = -1;

                TradeInfo lastTrade;
                if (tickList.Count > 0)
                {
                    lastTrade = tickList[tickList.Count - 1];

                    if (lastTrade.Date > date)
                    {
                        if (lastTrade.TradeNo >= id)
                        {
                            var day = date.DayOfYear;
                            // Days are compared by DayOfYear, not by full date.
                            pos = tickList.FindIndex(tr => tr.Date.DayOfYear > day || tr.TradeNo >= id);
                        }
                    }
                }

                if (pos < 0)
                {
                    tickList.Add(info);
                }
                else
                {
                    Debug.Assert(tickList[pos].Date.DayOfYear == info.Date.DayOfYear);

                    if (tickList[pos].TradeNo == id)
                    {
                        var oldinfo = tickList[pos];

                        if (DoubleUtil.IsZero(info.AskPrice))
                            info.AskPrice = oldinfo.AskPrice;

                        if (DoubleUtil.IsZero(info.BidPrice))
                            info.BidPrice = oldinfo.BidPrice;

                        if (DoubleUtil.IsZero(info.AskQty))
                            info.AskQty = oldinfo.AskQty;

                        if (DoubleUtil.IsZero(info.BidQty))
                            info.BidQty = oldinfo.BidQty;

                        tickList[pos] = info;
                    }
                    else
                    {
                        tickList.Insert(pos, info);
                    }
                }

                info.StepPrice = FinInfo.StepPrice ?? 1d;

                return info;
            }
        }


        /// <summary>
        /// Stores a batch of history trades that must be sorted by date and returns them in input
        /// order. A batch spanning several days is split at the first day boundary and each part is
        /// handled recursively. A single-day batch is spliced into that day's list as one block
        /// under one lock.
        /// </summary>
        public List<ITrade> MakeHistoryTrades(List<TradeInfo> tradesList)
        {
            var result = new List<ITrade>(tradesList.Count);
            if (tradesList.Count <= 0)
            {
                return result;
            }

            // A single trade needs no splitting, so it goes through the per-trade path.
            if (tradesList.Count == 1)
            {
                var trade = MakeHistoryTrade(tradesList[0]);
                result.Add(trade);
                return result;
            }


            var begDateTime = tradesList[0].Date;
            var endDateTime = tradesList[tradesList.Count - 1].Date;
            // Binary search for the first index whose day differs from the first trade's day.
            // begInd always stays on the first day and endInd on a later day. Example: days
            // [D1,D1,D1,D2,D2] go mid 2 (begInd=2), then mid 3 (endInd=3), giving parts [0..2] and
            // [3..4].
            if (begDateTime.Date != endDateTime.Date)
            {
                var begInd = 0;
                var endInd = tradesList.Count - 1; // Старший элемент всегда оставлять в правой части. Это также будет левый элемент tailTradesList.
                while (endInd - begInd > 1)
                {
                    // Because endInd - begInd > 1, the midpoint is always above begInd; the
                    // adjustment is only a fallback.
                    var middleInd = (endInd + begInd) >> 1;
                    if (middleInd <= begInd)
                        middleInd = begInd + 1;
                    var middleDateTime = tradesList[middleInd].Date;
                    if (begDateTime.Date == middleDateTime.Date)
                        begInd = middleInd;
                    else
                        endInd = middleInd;
                }

                var begDateTradesList = tradesList.GetRange(0, endInd);
                var tailTradesList = tradesList.GetRange(endInd, tradesList.Count - endInd);
                Contract.Assert(begDateTradesList.Count > 0, "[MakeHistoryTrades] Почему пустой begDateTradesList?");
                Contract.Assert(tailTradesList.Count > 0, "[MakeHistoryTrades] Почему пустой tailTradesList?");
                Contract.Assert(begDateTradesList.Count + tailTradesList.Count == tradesList.Count, "[MakeHistoryTrades] Где потерялись элементы при разбиении списка на части?");
                Contract.Assert(begDateTime.Date == begDateTradesList[begDateTradesList.Count - 1].Date.Date, "[MakeHistoryTrades] Почему неправильная дата begDateTradesList при разбиении?");
                Contract.Assert(begDateTime.Date < tailTradesList[0].Date.Date, "[MakeHistoryTrades] Почему неправильная дата tailTradesList при разбиении?");
                // The tail may still span several days and is split again by the recursive call.
                var begHistoryTrades = MakeHistoryTrades(begDateTradesList);
                var endHistoryTrades = MakeHistoryTrades(tailTradesList);
                result.AddRange(begHistoryTrades);
                result.AddRange(endHistoryTrades);
                return result;
            }
            else
            {
                // Single-day branch: the whole batch goes into one day list.
                endDateTime = begDateTime;
                Contract.Assert(endDateTime.Year > FirstValidYear, "[MakeHistoryTrades] Почему у даты указан неправильный год? date.Year: " + endDateTime.Year);
                var tickList = PreloadTrades(endDateTime);
                m_allTrades.MarkAsModified();

                lock (tickList)
                {
                    m_haveNewTrades = true;

                    var pos = -1;

                    if (tickList.Count > 0)
                    {
                        var lastTrade = tickList[tickList.Count - 1];

                        // Overlap is possible only if the cached list ends later than the batch's
                        // first trade and holds ids at or above the batch's first id.
                        if (lastTrade.Date > endDateTime)
                        {
                            if (lastTrade.TradeNo >= tradesList[0].TradeNo)
                            {
                                var day = endDateTime.DayOfYear;
                                var id = tradesList[0].TradeNo;
                                // Start of the overlap: the first cached trade on a later
                                // day-of-year, or with an id at or above the batch's first id.
                                pos = tickList.FindIndex(tr => tr.Date.DayOfYear > day || tr.TradeNo >= id);
                            }
                        }
                    }

                    if (pos < 0)
                    {
                        // No overlap: the whole batch is appended.
                        tickList.AddRange(tradesList);
                    }
                    else
                    {
                        Debug.Assert(tickList[pos].Date.DayOfYear == tradesList[0].Date.DayOfYear);
                        // The end of the overlap is the first cached trade from pos on whose id
                        // reaches the batch's last id.
                        var lastTrade = tradesList[tradesList.Count - 1];
                        var id = lastTrade.TradeNo;
                        var pos2 = tickList.FindIndex(pos, tr => tr.TradeNo >= id);

                        // No cached trade reaches the last id, so everything from pos to the end
                        // is replaced by the batch.
                        if (pos2 < 0)
                        {
                            tickList.RemoveRange(pos, tickList.Count - pos);
                            tickList.AddRange(tradesList);
                        }
                        else
                        {
                            // A cached trade with a larger id lies outside the batch and is kept;
                            // an exact id match is removed. Example: cached [10,11,13,14] with
                            // batch [11,12] gives pos 1 and pos2 2, stepped back to 1, and the
                            // result is [10,11,12,13,14]. With batch [12,13] against cached
                            // [10,20], pos2 steps back below pos and nothing is removed.
                            if (id.LongValue < tickList[pos2].TradeNo.LongValue)
                                pos2--;
                            Debug.Assert(pos2 >= pos - 1);
                            Debug.Assert(pos2 < pos || tickList[pos2].Date.DayOfYear == lastTrade.Date.DayOfYear);
                            tickList.RemoveRange(pos, pos2 - pos + 1);
                            tickList.InsertRange(pos, tradesList);
                        }
                    }

                    // The returned list holds the batch objects themselves, each with StepPrice
                    // taken from FinInfo, or 1 when FinInfo has none.
                    foreach (var info in tradesList)
                    {
                        info.StepPrice = FinInfo.StepPrice ?? 1d;
                        result.Add(info);
                    }
                    Debug.Assert(result.Count == tradesList.Count, "Должно быть одинаковое количество элементов.");
                    return result;
                }
            }
        }



        #region IDataSourceSubscription
        /// <summary>
        /// Last trade of the list preloaded for today, read under that list's lock; null when the
        /// list is empty.
        /// </summary>
        public TradeInfo LastTrade
        {
            [CanBeNull]
            get
            {
                var tickList = GetAllTradesForSecurity();
                lock (tickList)
                {
                    return tickList.Count == 0 ? null : tickList[tickList.Count - 1];
                }
            }
        }

        /// <summary>
        /// Builds bars for a range. With asyncLoadHandler set, it first returns bars for just the
        /// latest day quickly and queues a worker-thread rebuild of the full range that reports
        /// through the handler.
        /// </summary>
        public virtual List<IDataBar> GetBars(
            List<IDataBar> oldBars,
            DateTime startTime,
            DateTime endTime,
            Interval preferedInterval,
            int maxBarsCount,
            NetBarsDelegate asyncLoadHandler)
        {
            var tradesCount = maxBarsCount;

            if (preferedInterval.Base != DataIntervals.TICKS)
            {
                // Trade budget for time bars: bars × seconds per bar × 60. Example: 100 one-minute
                // bars give 100 × 60 × 60 = 360000 trades.
                tradesCount = (int)(maxBarsCount * preferedInterval.Shift.TotalSeconds * 60);
            }
            else
            {
                // For tick bars: bars × ticks per bar. Example: 500 bars of 10 ticks give 5000
                // trades.
                tradesCount = tradesCount * preferedInterval.Value;
            }

            try
            {
                var startDate = startTime.Date;
                var needSolder = asyncLoadHandler != null;
                var processDate = startDate;
                if (needSolder)
                {
                    // The quick pass covers the day of endTime, or today when endTime is
                    // open-ended, or the last trade's day if that is earlier than endTime.
                    processDate = endTime == DateTime.MaxValue ? DateTimeUtils.Today : endTime.Date;

                    var lastItem = LastTrade;
                    if (lastItem != null && lastItem.Date < endTime)
                        processDate = lastItem.Date.Date;
                }

                // The quick pass never starts before startTime.
                var result = MakeBarsFromTrades(preferedInterval, processDate < startTime ? startTime : processDate, endTime,
                    tradesCount);
                result = CopyOldBars(oldBars, result, new List<IDataBar>());

                // The background pass runs only when the quick pass skipped days from startDate
                // on.
                if (needSolder && processDate != startDate)
                {
                    AppUtils.QueueUserWorkItem(
                        () => GetBarsAsync(oldBars, startTime, endTime, preferedInterval, tradesCount, asyncLoadHandler),
                        TaskCreationOptions.LongRunning);
                }

                return result;
            }
            catch (OutOfMemoryException)
            {
                NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.GetBars");
                // Subscribers are notified of the memory failure, and the exception still reaches
                // the caller.
                throw;
            }
        }

        /// <summary>
        /// Runs on a worker thread and rebuilds the full range with old bars merged in. The handler
        /// is called on that thread, and only when there are bars.
        /// </summary>
        private void GetBarsAsync(
            List<IDataBar> oldBars,
            DateTime startTime,
            DateTime endTime,
            Interval preferedInterval,
            int tradesCount,
            NetBarsDelegate asyncLoadhandler)
        {
            try
            {
                var bars = MakeBarsFromTrades(preferedInterval, startTime, endTime, tradesCount);
                bars = CopyOldBars(oldBars, bars, new List<IDataBar>());

                if (bars.Count > 0)
                    asyncLoadhandler(this, bars);
            }
            catch (OutOfMemoryException)
            {
                NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.GetBarsAsync");
                throw;
            }
        }

        /// <summary>
        /// The cast requires GetTrades, including any override, to return a TradesAggregationList;
        /// any other type throws InvalidCastException. One-tick intervals use the trades directly
        /// as bars, and every other interval is compressed by BarUtils.
        /// </summary>
        private List<IDataBar> MakeBarsFromTrades(Interval preferedInterval, DateTime startTime, DateTime endTime, int tradesCount)
        {
            var tlist = (TradesAggregationList)GetTrades(startTime, endTime, tradesCount);
            List<IDataBar> res = new List<IDataBar>();
            if (preferedInterval.Base != DataIntervals.TICKS || preferedInterval.Value != 1)
            {
                switch (preferedInterval.Base)
                {
                    case DataIntervals.VOLUME:
                        res = BarUtils.CompressToVolume(
                            tlist,
                            preferedInterval);
                        break;

                    case DataIntervals.PRICERANGE:
                        // Price-range bars also need the security's tick size.
                        res = BarUtils.CompressToPriceRange(
                            tlist,
                            preferedInterval,
                            m_security.Tick);
                        break;
                    default:
                        res = BarUtils.CompressTo(
                            tlist,
                            preferedInterval,
                            Interval.TICKS,
                            0);
                                break;
                }
            }
            else
            {
                SetNewCapacity(res, tlist.Count);
                res.AddRange(tlist);
            }
            return res;
        }

        /// <summary>
        /// Puts the old bars dated before the first new bar in front of the new bars. When there
        /// are old bars, the returned list is temp itself, so the caller must not reuse temp while
        /// it holds the result. Example: old bars 09:00–09:30 and new bars from 09:20 keep the old
        /// bars up to 09:15. With no new bars, all old bars are kept. With no old bars, bars is
        /// returned as it is.
        /// </summary>
        public static List<IDataBar> CopyOldBars(List<IDataBar> oldBars, List<IDataBar> bars, List<IDataBar> temp)
        {
            if (oldBars != null && oldBars.Count > 0)
            {
                temp.Clear();
                var prevBarCount = oldBars.Count;
                var newBarCount = bars.Count;
                var capacity = prevBarCount + newBarCount;
                SetNewCapacity(temp, capacity);

                var oldBarsTrimmed = oldBars.AsEnumerable();
                if (newBarCount > 0)
                {
                    var lastDate = bars.First().Date;
                    oldBarsTrimmed = oldBarsTrimmed.Where(b => b.Date < lastDate);
                }

                temp.AddRange(oldBarsTrimmed);
                temp.AddRange(bars);
                bars = temp;
            }

            return bars;
        }

        /// <summary>
        /// Only ever grows the capacity. Below 10000 it is set exactly; otherwise it rounds up to
        /// the next multiple of 10000. Example: 23456 becomes 30000, and 20000 also becomes 30000.
        /// </summary>
        private static void SetNewCapacity(List<IDataBar> temp, int cap)
        {
            if (temp.Capacity >= cap)
                return;

            temp.Capacity = cap < 10000 ? cap : ((cap / 10000) + 1) * 10000;
        }

        /// <summary>
        /// First takes today's cached trades inside the range. Then it loads earlier days backward
        /// in parallel, starting the day before today's first trade. With no usable today data it
        /// starts on endTime's day, or today when endTime is open-ended. The scan runs down to startTime's day, with at most
        /// MaxDaysTicksScan days. It stops requesting days once the count reaches maxTradesCount,
        /// but iterations already running still add their days.
        /// </summary>
        public virtual IEnumerable<ITrade> GetTrades(DateTime startTime, DateTime endTime, int maxTradesCount = int.MaxValue)
        {
            var tlist = new TradesAggregationList();
            var totalCount = 0;
            var curDay = endTime == DateTime.MaxValue ? DateTimeUtils.Today.AddDays(1) : endTime.AddDays(1);
            var today = GetAllTradesForSecurity();
            // Today's list is used only when it starts before endTime. Its first trade's date then
            // becomes the anchor for the backward scan.
            if (today != null)
            {
                lock (today)
                {
                    if (today.Count > 0 && today[0].Date < endTime)
                    {
                        curDay = today[0].Date;
                        var trades = today.Where(t => t.Date >= startTime && t.Date <= endTime).ToArray();
                        if (trades.Length > 0)
                        {
                            totalCount += trades.Length;
                            tlist.Add(curDay, trades);
                        }
                    }
                }
            }

            var startDate = startTime.Date;
            // A range starting today needs no history.
            if (startDate.Date == DateTimeUtils.Today)
                return tlist;

            curDay = curDay.Date.AddDays(-1);
            // Days from startDate to curDay inclusive. Example: curDay three days after startDate
            // gives 4 days.
            var daysCount = Math.Min(MaxDaysTicksScan, (int)(curDay - startDate).TotalDays + 1);

            Parallel.For(0, daysCount,
                (i, state) =>
                {
                    if (state.IsStopped)
                        return;

                    var day = curDay.AddDays(-i);
                    var list = LoadTradesTask(day, startTime, endTime);
                    tlist.Add(day, list);

                    // обеспечим проскальзывание минимум на 1 день
                    if (maxTradesCount > 0 && tlist.CountFrom(curDay) + totalCount >= maxTradesCount)
                        state.Stop();
                });

            return tlist;
        }

        /// <summary>
        /// Loads one day from the cache and filters it only when its first or last trade lies
        /// outside the range. This relies on the day's list being in time order; otherwise the
        /// loaded list is returned as it is.
        /// </summary>
        private List<TradeInfo> LoadTradesTask(DateTime curDay, DateTime startTime, DateTime endTime)
        {
            var dailyList = LoadTradesForDate(curDay);
            if (dailyList.Count == 0)
                return dailyList;

            if (dailyList.First().Date < startTime || dailyList.Last().Date > endTime)
            {
                dailyList = dailyList.Where(tr => tr.Date >= startTime && tr.Date <= endTime).ToList();
            }

            return dailyList;
        }

        /// <summary>
        /// Day list for a trade's date, used by every path that writes trades; all callers lock the
        /// returned list before changing it.
        /// </summary>
        private List<TradeInfo> PreloadTrades(DateTime newDate)
        {
            return m_allTrades.Preload(m_security.Id, newDate, true, true, m_security);
        }

        /// <summary>
        /// Today's list, read by the constructor, LastTrade and GetTrades.
        /// </summary>
        protected List<TradeInfo> GetAllTradesForSecurity()
        {
            return m_allTrades.Preload(m_security.Id, DateTimeUtils.Today, false, false, m_security);
        }

        #region Updated for 1510K and later
        protected List<TradeInfo> LoadTradesForDate(DateTime date)
        {
            return m_allTrades.LoadValuesForDate(m_security.Id, date);
        }
        #endregion Updated for 1510K and later

        #region IDataSourceHelper
        /// <summary>
        /// A new FinInfo subscriber immediately gets the current FinInfo if any has arrived. The
        /// first trade subscriber resets m_firstTradeDateOfSubscription. A queue subscriber
        /// triggers FireQueueData, which sends the current book to every queue subscriber, not just
        /// the new one.
        /// </summary>
        public virtual void Attach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo, NetQueueDelegate queueInfo)
        {
            if (finInfo != null)
            {
                NewFinInfoEvent += finInfo;
                if (m_finInfoExist)
                    finInfo(this, m_security.FinInfo);
            }

            if (tradeInfo != null)
            {
                if (!HasTradesSubscribers)
                    m_firstTradeDateOfSubscription = DateTime.MaxValue;

                BlockTradeReceived += tradeInfo;
            }

            if (queueInfo != null)
            {
                NetQueueEvent += queueInfo;
                FireQueueData();
            }
        }

        /// <summary>
        /// m_firstTradeDateOfSubscription is reset once the last trade subscriber leaves.
        /// </summary>
        public virtual void Detach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo, NetQueueDelegate queueInfo)
        {
            if (finInfo != null)
            {
                NewFinInfoEvent -= finInfo;
            }

            if (tradeInfo != null)
            {
                BlockTradeReceived -= tradeInfo;
                if (!HasTradesSubscribers)
                    m_firstTradeDateOfSubscription = DateTime.MaxValue;
            }

            if (queueInfo != null)
            {
                NetQueueEvent -= queueInfo;
            }
        }

        #endregion

        #region Public Instance Properties

        public FinInfo FinInfo => m_security.FinInfo;

        public IDataSource DataSource => m_dataSource;

        public IDataSourceSecurity Security => m_security;

        #endregion Public Instance Properties

        #region Public virtual methods

        public virtual void ClearTempData(Interval interval, DateTime dateReload)
        {
        }
        #endregion Public virtual methods
        #endregion

        #region ITickInfo

        /// <summary>
        /// Sends New trade events. Subscriber exceptions are logged and not rethrown, and
        /// out-of-memory errors are reported and swallowed.
        /// </summary>
        protected void FireTradesUpdated(IList<ITrade> trades)
        {
            if (HasTradesSubscribers && trades != null && trades.Count > 0)
            {
                try
                {
                    FireTradeEvent(this, TradeDataOperation.New, trades);
                }
                catch (OutOfMemoryException)
                {
                    NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.FireTradesUpdated");
                }
                catch (Exception ex)
                {
                    LoggerManager.Error(s_log, "FireTradesUpdated: ", ex);
                }
            }
        }

        public virtual void FireFinInfoUpdated()
        {
            // Set before the subscriber check so that a later Attach still replays FinInfo.
            m_finInfoExist = true;
            if (!HasFinInfoSubscribers)
                return;

            try
            {
                FireFinInfoEvent(this, m_security.FinInfo);
            }
            catch (OutOfMemoryException)
            {
                NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.FireFinInfoUpdated");
            }
            catch (Exception ex)
            {
                LoggerManager.Error(s_log, "FireFinInfoUpdated: ", ex);
            }
        }

        /// <summary>
        /// Sends a Clear queue event with no data; exceptions are reported or logged, not rethrown.
        /// </summary>
        private void FireClearQueueData()
        {
            if (!HasQueueSubscribers)
                return;

            try
            {
                FireQueueEvent(this, QueueDataOperation.Clear, null);
            }
            catch (OutOfMemoryException)
            {
                NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.FireClearQueueData");
            }
            catch (Exception ex)
            {
                LoggerManager.Error(s_log, "FireClearQueueData: ", ex);
            }
        }

        /// <summary>
        /// Sends buy and sell book snapshots as separate events. Out-of-memory is reported and
        /// rethrown; other subscriber exceptions are not caught here.
        /// </summary>
        public void FireQueueData(bool newBuyData = true, bool newSellData = true)
        {
            if (newBuyData && HasQueueSubscribers)
            {
                try
                {
                    FireQueueEvent(this, QueueDataOperation.NewBuy, GetQueueElements(m_security.BuyData));
                }
                catch (OutOfMemoryException)
                {
                    NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.FireQueueData");
                    throw;
                }
            }

            if (newSellData && HasQueueSubscribers)
            {
                try
                {
                    FireQueueEvent(this, QueueDataOperation.NewSell, GetQueueElements(m_security.SellData));
                }
                catch (OutOfMemoryException)
                {
                    NotificationUtils.RaiseOutOfMemoryError("SecDataHelper.FireQueueData");
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies the book under the security lock so subscribers get a stable array; a null list
        /// yields an empty array.
        /// </summary>
        private QueueData[] GetQueueElements(List<QueueData> queueDatas)
        {
            lock (m_security.Locker)
            {
                return queueDatas?.ToArray() ?? new QueueData[0];
            }
        }

        #endregion ITickInfo
    }
}
