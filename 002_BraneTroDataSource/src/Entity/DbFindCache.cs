/*
 * Keeps every row of one DbSet in a dictionary keyed by Id, loaded in full on first access, and
 * sends adds, updates and removals to the context. Each instance guards its dictionary with its
 * own lock. It takes the lock passed in, which is shared with other caches, only around context
 * work and always after its own lock.
 */
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;

namespace BraneTro.DataSource.Entity
{
    public class DbFindCache<T, TDb> : IFastDataStorageCallback<T, TradeNumber>
        where TDb : class, T, new()
        where T : class, ITypeWithId<TradeNumber>, new()
    {
        #region Fields

        private readonly object m_dbLock;

        protected readonly DbSet<TDb> m_dbSet;
        protected readonly DbContext m_context;

        /// <summary>
        /// Null until LoadCache runs; afterwards it holds the same entity objects that the context
        /// tracks.
        /// </summary>
        protected Dictionary<TradeNumber, TDb> m_cache;

        #endregion

        #region Constructors

        public DbFindCache(DbContext context, DbSet<TDb> dbSet, object dbLock)
        {
            m_context = context;
            m_dbSet = dbSet;
            m_dbLock = dbLock;
        }

        #endregion

        #region IFastDataStorageCallback Members

        public IEnumerable<T> GetAll()
        {
            lock (m_cacheLock)
            {
                LoadCache();
                // Returns a copy, so callers can enumerate it while the cache changes.
                return new List<TDb>(m_cache.Values);
            }
        }

        public int Count
        {
            get
            {
                lock (m_cacheLock)
                {
                    LoadCache();
                    return m_cache.Count;
                }
            }
        }

        public T BeginUpdate(TradeNumber key)
        {
            return Get(key, true);
        }

        public void EndUpdate(TradeNumber key, T ti)
        {
            lock (m_dbLock)
            {
                var val = (TDb)ti;
                // The cast fails for objects that are not TDb; Update is called only when the
                // entry is already in the Modified state.
                if (m_context.Entry(val).State == EntityState.Modified) m_dbSet.Update(val);
            }
        }

        public T Remove(TradeNumber key)
        {
            lock (m_cacheLock)
            {
                var val = Get(key, false);
                if (val == null)
                    return null;

                lock (m_dbLock)
                {
                    // Removal is only marked on the context, and the row is deleted when the
                    // context saves; an entry already marked deleted is left alone.
                    if (m_context.Entry(val).State != EntityState.Deleted) m_dbSet.Remove(val);
                }
                m_cache.Remove(key);
                return val;
            }
        }
        #endregion

        #region Public Members
        public TDb Get(TradeNumber key, bool create)
        {
            lock (m_cacheLock)
            {
                LoadCache();
                m_cache.TryGetValue(key, out var val);
                // With create false, a missing key yields null. With create true, a new entity
                // with that Id is added to the context as a pending insert and to the dictionary,
                // so a second call returns the same object.
                if (!create || val != null) return val;

                lock (m_dbLock)
                {
                    val = CreateNew(key);
                    m_dbSet.Add(val);
                }

                m_cache.Add(key, val);
                return val;
            }
        }
        #endregion

        #region Protected Members
        protected virtual TDb CreateNew(TradeNumber key)
        {
            return new TDb { Id = key };
        }
        #endregion

        #region Private Members

        private readonly object m_cacheLock = new object();

        private void LoadCache()
        {
            if (m_cache != null)
                return;

            lock (m_dbLock)
            {
                m_cache = new Dictionary<TradeNumber, TDb>();
                // A failed load leaves no partial cache behind, so the next call loads again.
                try { FillCacheFromDb(); }
                catch { m_cache = null; throw; }
            }
        }

        protected virtual void FillCacheFromDb()
        {
            foreach (var ti in m_dbSet)
            {
                // Add throws if two rows share an Id.
                m_cache.Add(ti.Id, ti);
            }
        }
        #endregion
    }
}
