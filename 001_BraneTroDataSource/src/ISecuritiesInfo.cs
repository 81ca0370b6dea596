/*
 * Lookup of a source's securities, expirations and trade places.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	/// <summary>
	/// The defaults of GetSecurities and of the second GetExpirations let callers pass only a
	/// filter, an active type and a place, or nothing at all, in which case futures expirations of
	/// any place are asked for.
	/// </summary>
	public interface ISecuritiesInfo
	{
		IDataSourceSecurity GetSecurityById(string id);
		IEnumerable<IDataSourceSecurity> GetSecurities(string filter, ActiveType activeType, string placeId, NewSecuritiesInfo newInfos = null, bool exactMatch = false);
		IEnumerable<DateTime> GetExpirations(IDataSourceSecurity baseSecurity);
		IEnumerable<DateTime> GetExpirations(string placeId = null, ActiveType activeType = ActiveType.Futures);
		IEnumerable<IDataSourceTradePlace> GetTradePlaces(bool onlyAllowedTrade);
		IDataSourceTradePlace GetTradePlaceById(string id);
		ActiveType GetSupportActiveTypes();
	}
}
