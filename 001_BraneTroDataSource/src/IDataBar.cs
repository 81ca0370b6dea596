/*
 * Adds volume, open interest and first trade number to a bar. MakeAdditional derives a bar at a
 * new time from the open or the close.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IDataBar : IBaseBar, IDateBar, ICloneable, IStorable
	{
		double Volume { get; }
		double Interest { get; }
		TradeNumber FirstTradeId { get; }
		IDataBar MakeAdditional(DateTime newTime, bool byOpen);
	}
}
