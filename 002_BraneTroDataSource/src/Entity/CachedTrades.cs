/*
 * Keyed store of cached trades. TradesCache keeps entries sorted by TradeNumber under named XML
 * elements, and CachedTrades supplies a factory that builds a CachedTradeInfo with the given id.
 */
using System.Collections.Generic;

using BraneTro.Utils.Cache;

namespace BraneTro.DataSource.Entity
{
	[System.Runtime.Serialization.CollectionDataContract(Name = "Trades", ItemName = "Trade", KeyName = "id", ValueName = "trade")]
	public class TradesCache : SortedDictionary<TradeNumber, CachedTradeInfo>
	{
	}

	public class CachedTrades : DataCacheValues<TradeNumber, CachedTradeInfo, TradesCache>
	{
		public CachedTrades()
			: base(id => new CachedTradeInfo { Id = id })
		{
		}
	}
}
