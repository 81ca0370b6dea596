/*
 * Cache for the case where interim and final values share one type: the interim container itself
 * serves lookups, and EndUpdate only raises ValueUpdated with the edited value.
 */
using System.Collections.Generic;

namespace BraneTro.Utils.Cache
{
    public class DataCacheValues<TKey, TValue, TContainer> : DataCacheBase<TKey, TValue, TValue, TContainer>
        where TValue : class
        where TContainer : class, IDictionary<TKey, TValue>, new()
    {
        protected DataCacheValues(InterimMaker maker) : base(maker)
        {
        }

        protected override IDictionary<TKey, TValue> Cache => m_interimCache;

        public void Remove(TKey key)
        {
            lock (m_locker)
                m_interimCache.Remove(key);
        }

        public override void EndUpdate(TKey key, TValue obj)
        {
            OnValueUpdated(obj);
        }
    }
}
