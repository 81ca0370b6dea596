/*
 * The market data feed of one security: its FinInfo, trades, order book and bars, with
 * subscriptions to their updates.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	public interface ISecurityData
	{
		IDataSourceSecurity Security { get; }
		FinInfo FinInfo { get; }
		IDataSource DataSource { get; }
		void Attach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo = null, NetQueueDelegate queueInfo = null);
		void Detach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo = null, NetQueueDelegate queueInfo = null);
		List<IDataBar> GetBars(List<IDataBar> oldBars, DateTime startTime, DateTime endTime, Interval preferedInterval, int maxBarsCount, NetBarsDelegate asyncLoadHandler);
		IEnumerable<ITrade> GetTrades(DateTime startTime, DateTime endTime, int maxTradesCount);
		void ClearTempData(Interval interval, DateTime dateReload);
	}
}
