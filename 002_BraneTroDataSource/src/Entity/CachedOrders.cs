/*
 * Keyed store of cached orders. OrdersCache keeps entries sorted by TradeNumber under named XML
 * elements, and CachedOrders supplies a factory that builds a CachedOrderInfo with the given id.
 */
using System.Collections.Generic;

using BraneTro.Utils.Cache;

namespace BraneTro.DataSource.Entity
{
	[System.Runtime.Serialization.CollectionDataContract(Name = "Orders", ItemName = "Order", KeyName = "id", ValueName = "order")]
	public class OrdersCache : SortedDictionary<TradeNumber, CachedOrderInfo>
	{
	}

	public class CachedOrders : DataCacheValues<TradeNumber, CachedOrderInfo, OrdersCache>
	{
		public CachedOrders()
			: base(id => new CachedOrderInfo { Id = id })
		{
		}
	}
}
