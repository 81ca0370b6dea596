/*
 * Holds one instrument's order book as two price-sorted lists plus a lazily created FinInfo: bids
 * best-first in descending order, asks best-first in ascending order. Every public accessor calls
 * CheckData, which on first access creates FinInfo and empty book sides under the lock. Changes
 * come either by row index, through Update and UpdateList, or by price and Id, through the insert,
 * merge, replace and remove methods. These keep the sort order by inserting in front of the first
 * worse price. All locking methods use Locker, which callers can also hold while reading the
 * lists.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    public class SecurityHelper : Security
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<SecurityHelper>();
        
        /// <summary>
        /// Shared lock for lazy creation and for all book changes.
        /// </summary>
        private readonly object m_locker = new();
        private List<QueueData> m_buyData;
        /// <summary>
        /// Volatile so the unlocked null check in CheckData sees a FinInfo written by another
        /// thread.
        /// </summary>
        private volatile FinInfo m_finInfo;
        
        /// <summary>
        /// Tolerance for matching a price in RemoveQueueLine by price.
        /// </summary>
        private const double Epsilon = 1e-10;

        private List<QueueData> m_sellData;
        
        public const string DefaultCurrency = "руб";
        
        public SecurityHelper()
        {
            Currency = DefaultCurrency;
        }

        public object Locker => m_locker;

        public FinInfo FinInfo
        {
            get
            {
                CheckData();
                return m_finInfo;
            }
        }

        public List<QueueData> SellData
        {
            get
            {
                CheckData();
                return m_sellData;
            }
        }

        public List<QueueData> BuyData
        {
            get
            {
                CheckData();
                return m_buyData;
            }
        }

        private void CheckData()
        {
            // Double-checked creation: the outer test avoids the lock once FinInfo exists, and the
            // inner test keeps two threads from both creating it. The book sides are created
            // before FinInfo is published, so an unlocked reader never finds them missing.
            if (m_finInfo == null)
            {
                lock (Locker)
                {
                    if (m_finInfo == null)
                    {
                        ClearQueue();
                        m_finInfo = new FinInfo { Security = this };
                    }
                }
            }
        }

        public void ClearQueue()
        {
            lock (Locker)
            {
                // New lists are assigned instead of clearing the old ones, so a list obtained
                // earlier keeps its old levels.
                m_buyData = new List<QueueData>();
                m_sellData = new List<QueueData>();
            }
        }

        public void SetQueue(IEnumerable<QueueData> buy, IEnumerable<QueueData> sell)
        {
            // The book is created first, so its lazy creation cannot later replace what is set here.
            CheckData();
            lock (Locker)
            {
                if (buy != null)
                {
                    // A List argument is stored as is, so the caller's list becomes the book side;
                    // other sequences are copied. A null argument leaves that side unchanged.
                    m_buyData = buy as List<QueueData>;
                    if (m_buyData == null)
                    {
                        m_buyData = new List<QueueData>();
                        m_buyData.AddRange(buy);
                    }
                }
                if (sell != null)
                {
                    m_sellData = sell as List<QueueData>;
                    if (m_sellData == null)
                    {
                        m_sellData = new List<QueueData>();
                        m_sellData.AddRange(sell);
                    }
                }
            }
        }

        public void Update(int row, int nrows, double bid, double bidsize, double ask, double asksize)
        {
            lock (Locker)
            {
                // One call updates the same row on both sides. A zero price on one side truncates
                // only that side.
                UpdateList(BuyData, row, nrows, bid, bidsize, null);
                UpdateList(SellData, row, nrows, ask, null, asksize);
            }
        }

        /// <summary>
        /// Takes no lock itself; Update calls it under Locker.
        /// </summary>
        public void UpdateList(IList<QueueData> list, int row, int nrows, double price, double? qtyBuy, double? qtySell)
        {
            // если удаление
            if (DoubleUtil.IsZero(price))
            {
                // A zero price means removal: the list is cut to row entries, dropping that row
                // and all deeper ones. Example: with five rows, row 2 leaves rows 0 and 1.
                while (list.Count > 0  && list.Count > row)
                {
                    list.RemoveAt(list.Count - 1);
                }
                return;
            }

            // Rows past nrows are dropped first, so a book holding 5 rows and reported with 3 is
            // cut to 3 before the update.
            while (list.Count > 0 && list.Count > nrows)
            {
                list.RemoveAt(list.Count - 1);
            }

            QueueData line = new QueueData(this, DateTimeUtils.Now, price, qtyBuy, qtySell);
            // An existing row is overwritten. Otherwise the list is padded with the same line
            // object until the row exists, so with 2 rows and row 4 the line is added three times,
            // at indexes 2, 3 and 4.
            if (list.Count > row)
            {
                list[row] = line;
            }
            else
            {
                while (!(list.Count > row))
                {
                    list.Add(line);
                }
            }
        }

        public void InsertQueueLine(QueueData line, bool isBuy, bool checkLine)
        {
            lock (Locker)
            {
                List<QueueData> list = isBuy ? BuyData : SellData;
                // With checkLine, an existing level at the same price is removed first, so the
                // price does not appear twice.
                if (checkLine)
                {
                    // Убираем запись этой же цены в очереди.
                    // Если так не сделает, то ошибочно кидает торговлю надвое.
                    RemoveQueueLine(isBuy, line.Price);
                }

                // The scan stops at the first worse price, so the new line goes after any equal
                // prices. Example: with bids 101, 100, 99, a new 100 is inserted at index 2.
                int i = 0;
                for (; i < list.Count; ++i)
                {
                    if (isBuy && list[i].Price < line.Price)
                    {
                        break;
                    }
                    if (!isBuy && list[i].Price > line.Price)
                    {
                        break;
                    }
                }
                list.Insert(i, line);
            }
        }

        public void RemoveQueueLine(bool isBuy, long id)
        {
            lock (Locker)
            {
                List<QueueData> list = isBuy ? BuyData : SellData;
                // Only the first line with this Id is removed; an unknown Id changes nothing.
                int index = list.FindIndex(dt => dt.Id == id);
                if (index >= 0)
                {
                    list.RemoveAt(index);
                }
            }
        }

        public void RemoveQueueLine(bool isBuy, double price)
        {
            lock (Locker)
            {
                List<QueueData> list = isBuy ? BuyData : SellData;
                // Prices match within 1e-10 rather than exactly, and only the first match is
                // removed.
                int index = list.FindIndex(dt => Math.Abs(dt.Price - price) < Epsilon);
                if (index >= 0)
                {
                    list.RemoveAt(index);
                }
            }
        }

        public void InsertOrMergeQueueLine(QueueData line, bool isBuy)
        {
            lock (Locker)
            {
                List<QueueData> list = isBuy ? BuyData : SellData;
                InsertOrMergeQueueLine(list, line, isBuy);
            }
        }
        
        /// <summary>
        /// Not locked; the instance overload calls it under Locker, and other callers must guard
        /// the list themselves.
        /// </summary>
        public static void InsertOrMergeQueueLine(IList<QueueData> data, QueueData line, bool isBuy)
        {
            int i = 0;
            for (; i < data.Count; ++i)
            {
                double p = data[i].Price;
                if (isBuy && p < line.Price)
                {
                    break;
                }
                if (!isBuy && p > line.Price)
                {
                    break;
                }
                // A price equal within DoubleUtil tolerance adds the new quantity to the existing
                // level instead of creating a second level. Example: with bids 101, 100, 99, a new
                // 100 of size 5 adds 5 to the 100 level, while a new 100.5 stops at index 1 and is
                // inserted there.
                if (!DoubleUtil.AreClose(p, line.Price))
                    continue;
                if (isBuy)
                {
                    QueueData existing = data[i];
                    existing.QuantityBuy = existing.QuantityBuy + line.QuantityBuy;
                }
                else
                {
                    QueueData existing = data[i];
                    existing.QuantitySell = existing.QuantitySell + line.QuantitySell;
                }
                return;
            }
            data.Insert(i, line);
        }

        public void InsertOrReplaceQueueLine(QueueData line, bool isBuy, bool fixOtherSide = false)
        {
            lock (Locker)
            {
                List<QueueData> list = isBuy ? BuyData : SellData;
                InsertOrReplaceQueueLine(list, line, isBuy);
                // fixOtherSide removes opposite levels that the new price crosses or touches.
                // Example: a bid at 100 with asks 99.5, 100, 101 removes 99.5 and 100.
                if (!fixOtherSide) return;
                if (isBuy)
                {
                    while (SellData.Count > 0 && SellData[0].Price <= line.Price) SellData.RemoveAt(0);
                }
                else
                {
                    while (BuyData.Count > 0 && BuyData[0].Price >= line.Price) BuyData.RemoveAt(0);
                }
            }
        }

        public static void InsertOrReplaceQueueLine(IList<QueueData> data, QueueData line, bool isBuy)
        {
            int i = 0;
            for (; i < data.Count; ++i)
            {
                double p = data[i].Price;
                if (isBuy && p < line.Price)
                {
                    break;
                }
                if (!isBuy && p > line.Price)
                {
                    break;
                }
                if (!DoubleUtil.AreClose(p, line.Price))
                    continue;
                // Unlike the merge overload, this overwrites the quantity with the new line's
                // value.
                if (isBuy)
                    data[i].QuantityBuy = line.QuantityBuy;
                else
                    data[i].QuantitySell = line.QuantitySell;

                return;
            }
            data.Insert(i, line);
        }

        public void UpdateQueueLine(bool isBuy, long id, double size)
        {
            lock (Locker)
            {
                List<QueueData> list = isBuy ? BuyData : SellData;
                // Only that side's quantity on the first line with this Id changes; its price and
                // position stay the same, and an unknown Id is ignored.
                int index = list.FindIndex(dt => dt.Id == id);
                if (index >= 0)
                {
                    if (isBuy)
                        list[index].QuantityBuy = size;
                    else
                        list[index].QuantitySell = size;
                }
            }
        }
    }
}
