/*
 * A data source cache of orders, trades and transactions held in memory only; Save keeps nothing.
 * TradableHelper uses it when the host registers no IDataSourceCacheFactory.
 */
using System.Collections.Generic;
using System.Linq;

namespace BraneTro.DataSource.Entity
{
    public sealed class MemoryDataSourceCache : IDataSourceCache
    {
        public IFastDataStorageCallback<CachedOrderInfo, TradeNumber> OrdersCache { get; } = new Callback<CachedOrderInfo>();
        public IFastDataStorageCallback<CachedTradeInfo, TradeNumber> TradesCache { get; } = new Callback<CachedTradeInfo>();
        public IFastDataStorageCallback<CachedTransactionInfo, TradeNumber> TransactionsCache { get; } = new Callback<CachedTransactionInfo>();

        public void Save()
        {
        }

        private sealed class Callback<T> : IFastDataStorageCallback<T, TradeNumber>
            where T : class, ITypeWithId<TradeNumber>, new()
        {
            private readonly Dictionary<TradeNumber, T> m_items = new Dictionary<TradeNumber, T>();

            public IEnumerable<T> GetAll()
            {
                lock (m_items)
                {
                    return m_items.Values.ToArray();
                }
            }

            public int Count
            {
                get
                {
                    lock (m_items)
                    {
                        return m_items.Count;
                    }
                }
            }

            /// <summary>
            /// The kept item of the key, or a new one with that id.
            /// </summary>
            public T BeginUpdate(TradeNumber key)
            {
                lock (m_items)
                {
                    if (!m_items.TryGetValue(key, out var item))
                        m_items.Add(key, item = new T { Id = key });
                    return item;
                }
            }

            public void EndUpdate(TradeNumber key, T ti)
            {
                lock (m_items)
                {
                    m_items[key] = ti;
                }
            }

            public T Remove(TradeNumber key)
            {
                lock (m_items)
                {
                    m_items.Remove(key, out var item);
                    return item;
                }
            }
        }
    }
}
