/*
 * Maps each key to a list of values.
 */
using System.Collections.Generic;

namespace BraneTro.Utils
{
	/// <summary>
	/// Dictionary that allow multi values per key
	/// </summary>
	/// <typeparam name="TKey"></typeparam>
	/// <typeparam name="TValue"></typeparam>
	public class MultiValueDictionary<TKey, TValue> : Dictionary<TKey, List<TValue>>
	{
		/// <summary>
		/// Hides Dictionary.Add, so it applies only through a MultiValueDictionary reference; it
		/// creates the list on a key's first value and keeps duplicates.
		/// </summary>
		public new void Add (TKey key, TValue value)
		{
		    List<TValue> container;
			if (!TryGetValue (key, out container)) {
				container = new List<TValue>();
				base.Add (key, container);
			}
			container.Add (value);
		}

		/// <summary>
		/// Removes one occurrence, giving false if the key or value is absent; an emptied list
		/// stays under its key.
		/// </summary>
		public bool Remove (TKey key, TValue value)
		{
		    List<TValue> container;
			return TryGetValue (key, out container) && container.Remove (value);
		}
	}
}
