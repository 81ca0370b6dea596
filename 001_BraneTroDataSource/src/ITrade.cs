/*
 * One trade of a security and its conversions into bars. ITradeWithBidAsk marks a trade that also
 * carries the quotes at its time.
 */
using System;

namespace BraneTro.DataSource
{
	public interface ITrade
	{
		TradeNumber TradeNo { get; }
		DateTime Date { get; }
		double Price { get; }
		double Quantity { get; }
		double OpenInterest { get; }
		TradeDirection Direction { get; }
		IDataBar ToBar(Interval interval);
		IDataBar ToBar(DateTime dateTime);
		IDataBar ToOneTickBar();
	}

	public interface ITradeWithBidAsk
	{
	}
}
