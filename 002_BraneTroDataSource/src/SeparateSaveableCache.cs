/*
 * Keeps TValue items in memory as lists per key and reads stored lists from a binary cache in the
 * given root folder, one entry per key and date. Subclasses load data through LoadValuesForDate
 * and raise ValueAdded through OnValueAdded. m_values and the public members are guarded by
 * m_locker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    public class SeparateSaveableCache<TKey, TValue> where TValue : IStorable, new()
    {
        public delegate void Notifier(TValue value);
        public event Notifier ValueAdded;

        protected readonly object m_locker = new object();
        /// <summary>
        /// Format string that turns a date into part of the cache entry name, used together with
        /// the key's ToString.
        /// </summary>
        protected readonly string m_cacheDateFormat;
        protected readonly string m_cacheName;
        /// <summary>
        /// Returned by CacheVersion unless a subclass overrides it.
        /// </summary>
        protected const int BaseCacheVersion = 1;
        protected readonly IDictionary<TKey, List<TValue>> m_values = new Dictionary<TKey, List<TValue>>();

        protected readonly BinaryCache<TValue> m_cache;

        protected SeparateSaveableCache(string cacheName, string cacheDateFormat, string rootFolder)
        {
            m_cacheName = cacheName;
            m_cache = new BinaryCache<TValue>(rootFolder, cacheName);
            m_cacheDateFormat = cacheDateFormat;
        }

        protected virtual int CacheVersion => BaseCacheVersion;

        public bool ContainsKey(TKey key)
        {
            lock (m_locker)
            {
                return m_values.ContainsKey(key);
            }
        }

        public List<TValue> this[TKey key]
        {
            get
            {
                lock (m_locker)
                {
                    // Throws KeyNotFoundException for an unknown key. It returns the stored list
                    // itself, which the caller then uses outside the lock.
                    return m_values[key];
                }
            }
        }

        protected List<TValue> LoadValuesForDate(TKey key, DateTime date, Action<BinaryReader, int> headerLoader,
                                                 int cacheVersion, int minVersionWithHeader)
        {
            try
            {
                // The key and date are passed as strings, and headerLoader, cacheVersion and
                // minVersionWithHeader go to LoadCached unchanged.
                List<TValue> res = m_cache.LoadCached(key.ToString(), date.ToString(m_cacheDateFormat), headerLoader,
                                                      cacheVersion, minVersionWithHeader);
                return res ?? new List<TValue>();
            }
            catch (Exception)
            {
                // Any failure while reading yields an empty list, as does a newer version or an
                // unread header, so an unreadable entry looks the same as a date with no data.
                return new List<TValue>();
            }
        }

        public void Clear(TKey key)
        {
            lock (m_locker)
            {
                // Only the in-memory list is dropped; stored data stays.
                m_values.Remove(key);
            }
        }

        protected virtual void OnValueAdded(TValue value)
        {
            // Fires only when a subscriber exists.
            ValueAdded?.Invoke(value);
        }
    }
}
