/*
 * Extension helpers run actions over sequences, bulk-add or insert into collections, search with
 * predicates, sync one collection to another, drop duplicates by key and turn default struct
 * values into null. AlignAndInvert turns a list of rows into a read-only list of columns without
 * copying anything. An outer view holds one column view per index, and each column reads cell
 * [row][column] from the source when asked. Rows of equal length get columns that index directly,
 * while ragged rows get columns that return default for missing cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraneTro.Utils
{
	public static class LinqUtils
	{
		/// <summary>
		/// Inside this class, Func with one type argument means this delegate, which takes a T and
		/// returns nothing; the two-argument Func used by DistinctBy still resolves to System.Func.
		/// </summary>
		public delegate void Func<in T> (T arg);
		public static void ForEach<T>(this IEnumerable<T> src, Func<T> predicate)
		{
			if (src == null)
				throw new ArgumentNullException(nameof(src));
			if (predicate == null)
				throw new ArgumentNullException(nameof(predicate));
			foreach (var value in src)
				predicate(value);
		}

		/// <summary>
		/// Copies the source to an array before running the action, so the action may add to or
		/// remove from the source without breaking the enumeration.
		/// </summary>
		public static void ForEachToArray<T>(this IEnumerable<T> src, Func<T> predicate)
		{
			src.ToArray().ForEach(predicate);
		}

		public static ICollection<T> AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));
			if (items == null)
				throw new ArgumentNullException(nameof(items));
			foreach (var item in items)
			{
				collection.Add(item);
			}
			return collection;
		}


		public static ICollection<T> InsertRange<T>(this IList<T> collection,int position, IEnumerable<T> items)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));
			if (items == null)
				throw new ArgumentNullException(nameof(items));
			foreach (var item in items)
			{
				// Incrementing position keeps inserted items in their given order: inserting [a,
				// b] at 1 into [x, y] gives [x, a, b, y].
				collection.Insert(position++, item);
			}
			return collection;
		}

		/// <summary>
		/// A null source gives false, but a null match always throws.
		/// </summary>
		public static bool Exists<T>(this IEnumerable<T> src, Predicate<T> match)
		{
			if (match == null)
			{
				throw new ArgumentNullException(nameof(match));
			}
			return src != null && src.ToArray().Any(t => match(t));
		}

		/// <summary>
		/// Returns the first match, or default(T) when nothing matches or the source is null, so a
		/// match equal to default looks the same as no match.
		/// </summary>
		public static T Find<T>(this IEnumerable<T> src, Predicate<T> match)
		{
			if (match == null)
			{
				throw new ArgumentNullException(nameof(match));
			}
			if (src != null)
			{
				T[] arr = src.ToArray();
				foreach (T item in arr)
				{
					if (match(item))
						return item;
				}
			}
			return default(T);
		}

		/// <summary>
		/// A null source is not checked here, so ToArray throws ArgumentNullException; the result
		/// is the zero-based position of the first match, or -1.
		/// </summary>
		public static int FindIndex<T>(this IEnumerable<T> src, Predicate<T> match)
		{
			if (match == null)
			{
				throw new ArgumentNullException(nameof(match));
			}
			T[] arr = src.ToArray();
			if (arr.Length > 0)
			{
				for (int i = 0; i < arr.Length; i++)
					if (match(arr[i]))
						return i;
			}
			return -1;
		}

		/// <summary>
		/// Makes data hold the same items as newdata and reports whether anything changed: the
		/// first pass removes what newdata lacks, and the second adds what data lacks. Example:
		/// data [A, B] and newdata [B, C] lose A, gain C and return true. Kept items stay where
		/// they are, and a value repeated in newdata is added once. Removing inside the first pass
		/// works because ForEachToArray walks a snapshot.
		/// </summary>
		public static bool Update<T>(ICollection<T> data, IReadOnlyCollection<T> newdata) where T: class
		{
			bool isModified = false;
			data.ForEachToArray(obj =>
			                    {
			                    	if (!newdata.Contains(obj))
			                    	{
			                    		data.Remove(obj);
			                    		isModified = true;
			                    	}
			                    });
			newdata.ForEachToArray(obj =>
			                       {
			                       	if (!data.Contains(obj))
			                       	{
			                       		data.Add(obj);
			                       		isModified = true;
			                       	}
			                       });
			return isModified;
		}

		/// <summary>
		/// Lazy: yields each element whose key is new, keeping the first per key under default key
		/// equality; a null source fails only once enumeration starts.
		/// </summary>
		public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
			this IEnumerable<TSource> source,
			Func<TSource, TKey> keySelector)
		{
			var knownKeys = new HashSet<TKey>();
			foreach (TSource element in source)
				if (knownKeys.Add(keySelector(element)))
					yield return element;
		}

	    /// <summary>
	    /// Maps the type's default value to null and anything else to itself: 0 gives null, 5 gives
	    /// 5.
	    /// </summary>
	    public static T? GetValueOrNull<T>(this T value)  where T: struct
	    {
	        if (value.Equals(default(T)))
	            return null;
	        return value;
	    }

        /// <summary>
        /// Transposes rows into columns, so result[c][r] is listOfLists[r][c]. Example: rows [1, 2,
        /// 3] and [4, 5] have lengths {3, 2}, so for int there are three checked columns: [1, 4],
        /// [2, 5] and [3, 0]. Null or empty input gives an empty array.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<T>> AlignAndInvert<T>(IReadOnlyList<IReadOnlyList<T>> listOfLists)
	    {
	        if (listOfLists == null ||
	            listOfLists.Count == 0)
	        {
	            return new T[0][];
	        }

	        // A single distinct length means all rows line up, which lets columns skip the per-row
	        // length check.
	        var counts = listOfLists.Select(item => item.Count).Distinct().ToArray();

	        return new AlignedAndInvertedListOfLists<T>(listOfLists, counts);
        }

	    /// <summary>
	    /// Builds its column views once, so the column count is the longest row length at
	    /// construction time.
	    /// </summary>
	    private sealed class AlignedAndInvertedListOfLists<T> : IReadOnlyList<IReadOnlyList<T>>
	    {
	        private readonly IReadOnlyList<T>[] m_alignedAndInvertedLists;

	        public AlignedAndInvertedListOfLists(IReadOnlyList<IReadOnlyList<T>> src, IReadOnlyCollection<int> counts)
	        {
	            Count = counts.Max();
	            m_alignedAndInvertedLists = new IReadOnlyList<T>[Count];

	            for (int i = 0; i < Count; i++)
	            {
	                m_alignedAndInvertedLists[i] = counts.Count != 1 ? (IReadOnlyList<T>)new CheckedAlignedAndInvertedList<T>(src, i) : new UncheckedAlignedAndInvertedList<T>(src, i);
	            }
	        }

	        public IEnumerator<IReadOnlyList<T>> GetEnumerator()
	        {
	            return ((IEnumerable<IReadOnlyList<T>>)m_alignedAndInvertedLists).GetEnumerator();
	        }

	        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	        {
	            return GetEnumerator();
	        }

	        public int Count { get; }

	        public IReadOnlyList<T> this[int index] => m_alignedAndInvertedLists[index];
	    }

	    /// <summary>
	    /// Column view used when all rows share one length; it indexes each row directly, and Count
	    /// is the number of rows.
	    /// </summary>
	    private sealed class UncheckedAlignedAndInvertedList<T> : IList<T>, IReadOnlyList<T>
	    {
	        private readonly IReadOnlyList<IReadOnlyList<T>> m_src;

	        private readonly int m_index;

	        public UncheckedAlignedAndInvertedList(IReadOnlyList<IReadOnlyList<T>> src, int index)
	        {
	            m_src = src;
	            m_index = index;
	        }

            public IEnumerator<T> GetEnumerator()
	        {
	            return m_src.Select(list => list[m_index]).GetEnumerator();
	        }

	        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	        {
	            return GetEnumerator();
	        }

	        public void Add(T item)
	        {
                throw new NotSupportedException();
	        }

	        public void Clear()
	        {
	            throw new NotSupportedException();
	        }

	        public bool Contains(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void CopyTo(T[] array, int arrayIndex)
	        {
	            throw new NotSupportedException();
	        }

	        public bool Remove(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public int Count => m_src.Count;

	        public bool IsReadOnly => true;

	        public int IndexOf(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void Insert(int index, T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void RemoveAt(int index)
	        {
	            throw new NotSupportedException();
	        }

	        public T this[int index]
            {
	            get
	            {
	                return m_src[index][m_index];
	            }
	            set
	            {
                    throw new NotSupportedException();
                }
	        }
	    }

        /// <summary>
        /// Column view for ragged rows; a row too short for this column gives default(T) instead of
        /// throwing.
        /// </summary>
        private sealed class CheckedAlignedAndInvertedList<T> : IList<T>, IReadOnlyList<T>
	    {
	        private readonly IReadOnlyList<IReadOnlyList<T>> m_src;

	        private readonly int m_index;

	        public CheckedAlignedAndInvertedList(IReadOnlyList<IReadOnlyList<T>> src, int index)
	        {
	            m_src = src;
	            m_index = index;
	        }

	        public IEnumerator<T> GetEnumerator()
	        {
	            return m_src.Select(GetValue).GetEnumerator();
	        }

	        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	        {
	            return GetEnumerator();
	        }

	        public void Add(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void Clear()
	        {
	            throw new NotSupportedException();
	        }

	        public bool Contains(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void CopyTo(T[] array, int arrayIndex)
	        {
	            throw new NotSupportedException();
	        }

	        public bool Remove(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public int Count => m_src.Count;

	        public bool IsReadOnly => true;

	        public int IndexOf(T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void Insert(int index, T item)
	        {
	            throw new NotSupportedException();
	        }

	        public void RemoveAt(int index)
	        {
	            throw new NotSupportedException();
	        }

	        public T this[int index]
	        {
	            get
	            {
	                return GetValue(m_src[index]);
	            }
	            set
	            {
	                throw new NotSupportedException();
	            }
	        }

	        /// <summary>
	        /// With m_index 2, row [4, 5] gives default and row [1, 2, 3] gives 3.
	        /// </summary>
	        private T GetValue(IReadOnlyList<T> list)
	        {
	            return m_index >= list.Count ? default : list[m_index];
	        }
	    }
    }
}
