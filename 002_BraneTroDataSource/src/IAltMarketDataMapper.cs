/*
 * Contracts for pairing a trading data source with an alternative market data provider. Settings
 * hold the provider and its name. The mapper translates trade place and security identifiers in
 * both directions and reports the time offset from the other source.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IAltMarketDataSettings
	{
		string AltMarketData { get; set; }
		IDataSourceWithAltMarketData AltMarketDataProvider { get; set; }
	}

	public interface IAltMarketDataMapper : IDataSourceWithAltMarketData, IAltMarketTimeDifference
	{
		IDataSource AltDataSource { get; }
		string GetAltTradePlaceId(string altDsTypeName, string tpId);
		string GetTradePlaceFromAltId(string altDsTypeName, string altTpId, ActiveType altSecType);
		string GetTradeSymbolFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity);
		string GetTradeSecurityIdFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity);
		string GetAltSecurityIdFromTradeSecurity(string altDsTypeName, IDataSourceSecurity tradeSecurity);
		void AddSecurityWithAltSource(SecurityWithAltSource secWithAltSource);
		void UpdateWholeSecurities();
	}

	public interface IAltMarketTimeDifference
	{
		TimeSpan TimeDiffrenceWithAlt { get; }
	}
}
