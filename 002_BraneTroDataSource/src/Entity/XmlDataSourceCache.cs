/*
 * The data source cache kept as XML files in one folder: orders (CachedOrders), trades
 * (CachedTrades) and transactions (CachedTransactions, with rotating backups). The constructor
 * loads the three files, Save writes them back. TradableHelper uses it when the host registers no
 * IDataSourceCacheFactory.
 */
using System.Collections.Generic;
using BraneTro.Utils;
using BraneTro.Utils.Cache;

namespace BraneTro.DataSource.Entity
{
    public sealed class XmlDataSourceCache : IDataSourceCache
    {
        private readonly string m_folder;
        private readonly CachedOrders m_orders = new CachedOrders();
        private readonly CachedTrades m_trades = new CachedTrades();
        private readonly CachedTransactions m_transactions = new CachedTransactions(new FileCacheDataProvider());

        public XmlDataSourceCache(string folder)
        {
            m_folder = folder;
            m_orders.Load(folder);
            m_trades.Load(folder);
            m_transactions.Load(folder);
            OrdersCache = new Callback<CachedOrderInfo, OrdersCache>(m_orders);
            TradesCache = new Callback<CachedTradeInfo, TradesCache>(m_trades);
        }

        public IFastDataStorageCallback<CachedOrderInfo, TradeNumber> OrdersCache { get; }
        public IFastDataStorageCallback<CachedTradeInfo, TradeNumber> TradesCache { get; }
        public IFastDataStorageCallback<CachedTransactionInfo, TradeNumber> TransactionsCache => m_transactions;

        public void Save()
        {
            m_orders.Save(m_folder);
            m_trades.Save(m_folder);
            m_transactions.Save(m_folder);
        }

        /// <summary>
        /// Serves a keyed XML cache as IFastDataStorageCallback.
        /// </summary>
        private sealed class Callback<T, TContainer> : IFastDataStorageCallback<T, TradeNumber>
            where T : class
            where TContainer : class, IDictionary<TradeNumber, T>, new()
        {
            private readonly DataCacheValues<TradeNumber, T, TContainer> m_cache;

            public Callback(DataCacheValues<TradeNumber, T, TContainer> cache)
            {
                m_cache = cache;
            }

            public IEnumerable<T> GetAll() => m_cache;

            public int Count => m_cache.Count;

            public T BeginUpdate(TradeNumber key) => m_cache.BeginUpdate(key);

            public void EndUpdate(TradeNumber key, T ti) => m_cache.EndUpdate(key, ti);

            public T Remove(TradeNumber key)
            {
                var value = m_cache.Find(key);
                m_cache.Remove(key);
                return value;
            }
        }
    }
}
