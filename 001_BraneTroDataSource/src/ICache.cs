/*
 * Keyed cache of reference-type entries. Get takes a key and a CacheObjectMaker that can produce
 * the entry, and the cache enumerates its entries.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
	public interface ICache<in TKey, T> : IEnumerable<T> where T : class
	{
		T Get(TKey name, CacheObjectMaker<T> maker);
	}
}
