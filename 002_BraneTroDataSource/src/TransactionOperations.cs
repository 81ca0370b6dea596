/*
 * Caches order transactions by transaction id, as the base storage does, and adds two indexes. One
 * index maps each order id to its newest transaction; the other is a set of ids whose order id is
 * still empty. Both are built lazily, the order index by FillCache and the empty set by
 * MakeEmptyList, and Remove, EndUpdate and ChangeOrderId keep them in step with the base cache.
 * ClearOldAndEmptyTransaction drops transactions past the age limit unless their order is still
 * active, then drops every transaction that has no order id. Public members work under the base
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.DataSource.Entity;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Кэширует транзакции по Id и OrderId.
    /// </summary>
    public class TransactionOperations : FastDataStorage<CachedTransactionInfo, TradeNumber>
    {
        /// <summary>
        /// Lower bound for the age limit; SetDaysToMakeOld never sets it lower.
        /// </summary>
        private const int DaysToMakeOld = 5;
        /// <summary>
        /// Ids of transactions with an empty order id; null until it is first built.
        /// </summary>
        private HashSet<TradeNumber> m_emptyList;
        private Dictionary<TradeNumber, CachedTransactionInfo> m_byOrderCache;
        private int m_daysToMakeOld = DaysToMakeOld;

        public TransactionOperations(IFastDataStorageCallback<CachedTransactionInfo, TradeNumber> cache) : base(cache)
        {}

        public void SetDaysToMakeOld(int days)
        {
            // Example: 3 gives 5, and 10 gives 10.
            m_daysToMakeOld = Math.Max(DaysToMakeOld, days);
        }

        /// <summary>
        /// Грузит и сортирует транзакции <see cref="FastDataStorage{T,TKey}.FillCache()"/> и заполняет <see cref="m_emptyList"/>
        /// </summary>
        public void Initialize()
        {
            lock (m_lock)
            {
                FillCache();
                MakeEmptyList();
            }
        }

        public override bool Has(TradeNumber id)
        {
            lock (m_lock)
            {
                FillCache();
                // An id counts as known when it is either a transaction id or an order id.
                return m_byIdCache.ContainsKey(id) || m_byOrderCache.ContainsKey(id);
            }
        }

        public CachedTransactionInfo GetByOrderId(TradeNumber id)
        {
            lock (m_lock)
            {
                FillCache();
                m_byOrderCache.TryGetValue(id, out var result);
                return result;
            }
        }

        /// <summary>
        /// Заменяет <paramref name="id"/> на <see cref="orderId"/>
        /// </summary>
        /// <param name="id"></param>
        /// <param name="orderId"></param>
        public void ChangeOrderId(TradeNumber id, TradeNumber orderId)
        {
            lock (m_lock)
            {
                FillCache();
                // The operation stored under id moves to the key orderId and gets that OrderId; an
                // id that is not an order key is ignored. A transaction already under orderId
                // stays there when it is the newer one, as in AddToCache.
                if (m_byOrderCache.TryGetValue(id, out var operation))
                {
                    m_byOrderCache.Remove(id);
                    operation.OrderId = orderId;
                    AddToCache(operation);
                }
            }
        }

        /// <summary>
        /// Находит транзакции с пустым <see cref="CachedTransactionInfo.OrderId"/> <see cref="MakeEmptyList"/>
        /// </summary>
        /// <returns></returns>
        public bool HasEmptyTransaction()
        {
            lock (m_lock)
            {
                MakeEmptyList();
                return m_emptyList.Count > 0;
            }
        }

        /// <summary>
        /// Очищает старые и пустые транзакции <see cref="GetOldTransactions"/> <see cref="Remove"/>
        /// Очищает пустые транзакции <see cref="MakeEmptyList"/> <see cref="Remove"/>
        /// </summary>
        /// <param name="orders"></param>
        public int ClearOldAndEmptyTransaction(IDictionary<TradeNumber, OrderInfo> orders)
        {
            var today = DateTime.Today;
            lock (m_lock)
            {
                // The old transactions are copied into an array first, so the loop can remove them
                // from the cache the sequence reads.
                var oldTrans = GetOldTransactions().ToArray();
                foreach (var trans in oldTrans)
                {
                    orders.TryGetValue(trans.OrderId, out var order);
                    // An old transaction is kept only when its order is found and is either active
                    // or not old by DateTime.Today; otherwise it is removed.
                    if (order != null && (order.IsActive || !(IsOldDate(today, trans, m_daysToMakeOld))))
                        continue;

                    Remove(trans.Id);
                }
                MakeEmptyList();
                // Next, every transaction with an empty order id is removed, whatever its age.
                m_emptyList.ForEachToArray(ti => Remove(ti));
                m_emptyList.Clear();

                // The count is of old transactions found, not of those removed. Example: three old
                // transactions, one with an active order, leads to two removals and a return of 3.
                return oldTrans.Length;
            }
        }

        /// <summary>
        /// По умолчанию (и устаревшему дефолту) <see cref="TradeOperation.Date"/> = <see cref="DateTimeUtils.Today"/>
        /// </summary>
        /// <returns></returns>
        private IEnumerable<CachedTransactionInfo> GetOldTransactions()
        {
            var now = DateTimeUtils.Today;
            foreach (var trans in m_cache.GetAll())
            {
                // A transaction with no date gets today as its date and is not reported this time,
                // so its age counts from now.
                if (trans.Date == null)
                    trans.Date = now;
                else if (IsOldDate(now, trans, m_daysToMakeOld))
                    yield return trans;
            }
        }

        public static bool IsOldDate(DateTime today, CachedTransactionInfo tr, int days)
        {
            // Age is the number of whole days between the date and today, and a transaction is old
            // only when that exceeds the limit. Example: with a limit of 5, a date 6 days back is
            // old and 5 days back is not; a missing date always counts as old.
            return tr.Date == null || today.Subtract(tr.Date.Value).Days > days;
        }

        public override CachedTransactionInfo Remove(TradeNumber key)
        {
            lock (m_lock)
            {
                // The transaction is taken from the cache first so its order id is known for
                // cleaning both indexes; base.Remove runs even when nothing was found. The order
                // index entry goes only when it is this transaction, not a newer one of the order.
                var operation = m_cache.Remove(key);
                if (operation != null)
                {
                    if (m_emptyList != null && m_emptyList.Contains(key))
                    {
                        m_emptyList.Remove(key);
                    }
                    if (m_byOrderCache != null && !operation.OrderId.IsEmpty && m_byOrderCache.TryGetValue(operation.OrderId, out var indexed) && indexed.Id == key)
                    {
                        m_byOrderCache.Remove(operation.OrderId);
                    }
                }

                base.Remove(key);
                return operation;
            }
        }

        public override void EndUpdate(TradeNumber key, CachedTransactionInfo ti)
        {
            lock (m_lock)
            {
                base.EndUpdate(key, ti);
                var orderId = ti.OrderId;

                MakeEmptyList();
                // After an update, the empty set follows the order id: an empty id adds the key,
                // and a set one removes it and indexes the transaction by order once the order
                // index exists.
                if (orderId.IsEmpty)
                {
                    m_emptyList.Add(key);
                }
                else
                {
                    if (m_emptyList.Contains(key))
                    {
                        m_emptyList.Remove(key);
                    }
                    if (m_byOrderCache != null)
                    {
                        AddToCache(ti);
                    }
                }
            }
        }

        protected override void AddToCache(CachedTransactionInfo ti)
        {
            base.AddToCache(ti);
            var orderId = ti.OrderId;
            if (orderId.IsEmpty)
                return;

            // Each order keeps its newer transaction: the stored one stays only when both have
            // dates and its date is later; otherwise the new one replaces it.
            if (m_byOrderCache.ContainsKey(orderId) && m_byOrderCache[orderId].Date.HasValue
                && ti.Date.HasValue && m_byOrderCache[orderId].Date.Value > ti.Date.Value)
                return;

            m_byOrderCache[orderId] = ti;
        }

        /// <summary>
        /// Кэширует транзакции с Пустым <see cref="CachedTransactionInfo.OrderId"/>
        /// </summary>
        private void MakeEmptyList()
        {
            if (m_emptyList == null)
            {
                m_emptyList = new HashSet<TradeNumber>();
                // Built once from all cached transactions; later changes reach it through
                // EndUpdate and Remove.
                m_cache.GetAll().Where(trans => trans.OrderId.IsEmpty).ForEachToArray(trans => m_emptyList.Add(trans.Id));
            }
        }

        protected override void FillCache()
        {
            if (m_byOrderCache == null)
            {
                // Created before base.FillCache, so AddToCache, which writes into it without a
                // null check, always has a target.
                m_byOrderCache = new Dictionary<TradeNumber, CachedTransactionInfo>();
            }
            base.FillCache();
        }
    }
}
