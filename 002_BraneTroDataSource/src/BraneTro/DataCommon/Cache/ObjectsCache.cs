/*
 * A bounded get-or-create cache. Get returns the object kept for a key or makes, keeps and returns
 * a new one; once more than MaxObjectsCount objects are kept, the least recently used are dropped.
 * All members are thread-safe; the maker runs under the cache's lock.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataCommon.Cache
{
    public class ObjectsCache<TKey, TValue>
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> m_items = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
        /// <summary>
        /// Most recently used first.
        /// </summary>
        private readonly LinkedList<KeyValuePair<TKey, TValue>> m_order = new LinkedList<KeyValuePair<TKey, TValue>>();

        public int MaxObjectsCount { get; set; } = 100;

        public TValue Get(TKey key, Func<TValue> maker)
        {
            lock (m_lock)
            {
                if (m_items.TryGetValue(key, out var node))
                {
                    m_order.Remove(node);
                    m_order.AddFirst(node);
                    return node.Value.Value;
                }

                var value = maker();
                m_items[key] = m_order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
                while (m_order.Count > MaxObjectsCount)
                {
                    m_items.Remove(m_order.Last.Value.Key);
                    m_order.RemoveLast();
                }
                return value;
            }
        }

        public void Remove(TKey key)
        {
            lock (m_lock)
            {
                if (m_items.Remove(key, out var node))
                    m_order.Remove(node);
            }
        }

        public void Clear()
        {
            lock (m_lock)
            {
                m_items.Clear();
                m_order.Clear();
            }
        }
    }
}
