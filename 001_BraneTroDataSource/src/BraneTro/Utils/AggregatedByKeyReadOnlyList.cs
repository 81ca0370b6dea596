/*
 * A read-only sequence made of groups of items under ascending keys: index and enumeration run
 * through the groups in key order. Add may be called from several threads.
 */
using System.Collections;
using System.Collections.Generic;

namespace BraneTro.Utils
{
    public class AggregatedByKeyReadOnlyList<T, TKey> : IEnumerable<T>
    {
        /// <summary>
        /// The dictionary keeps keys in ascending order by its comparer, and that order is the
        /// order of the groups for Count, the indexer and enumeration.
        /// </summary>
        protected readonly SortedDictionary<TKey, IReadOnlyList<T>> m_enums = new SortedDictionary<TKey, IReadOnlyList<T>>();

        public void Add(TKey key, IReadOnlyList<T> items)
        {
            // Adding under a key that is already present replaces that key's group instead of
            // appending to it.
            lock (m_enums)
                m_enums[key] = items;
        }

        public int Count
        {
            get
            {
                int count = 0;
                // The sum is recomputed on every read by walking all groups.
                foreach (var items in m_enums.Values)
                    count += items.Count;
                return count;
            }
        }

        public T this[int index]
        {
            get
            {
                // The index moves past each group by subtracting its count. Example: with groups
                // of 3 and 2 items, index 4 is not below 3, so it becomes 1 and selects item 1 of
                // the second group. An index at or past the total throws.
                foreach (var items in m_enums.Values)
                {
                    if (index < items.Count)
                        return items[index];
                    index -= items.Count;
                }
                throw new System.ArgumentOutOfRangeException(nameof(index));
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The enumerator gets a snapshot of the group list taken now, so a group added later
            // is not seen, though the group lists themselves are shared.
            return new Enumerator<T>(new List<IReadOnlyList<T>>(m_enums.Values));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Walks the items of the given groups one group after another.
        /// </summary>
        protected sealed class Enumerator<TItem> : IEnumerator<TItem>
        {
            private readonly List<IReadOnlyList<TItem>> m_groups;
            private int m_group;
            private int m_index = -1;

            public Enumerator(List<IReadOnlyList<TItem>> groups)
            {
                m_groups = groups;
            }

            /// <summary>
            /// Valid only after MoveNext has returned true.
            /// </summary>
            public TItem Current => m_groups[m_group][m_index];

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                while (m_group < m_groups.Count)
                {
                    // m_index starts at -1, so the pre-increment reaches 0 on the first call; an
                    // empty group fails the test at once and is skipped.
                    if (++m_index < m_groups[m_group].Count)
                        return true;
                    m_group++;
                    m_index = -1;
                }
                return false;
            }

            public void Reset()
            {
                // Goes back to before the first item, as after construction.
                m_group = 0;
                m_index = -1;
            }

            public void Dispose()
            {
            }
        }
    }
}
