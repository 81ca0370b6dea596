/*
 * Adds quote and option fields to a bar, plus a maker for an additional bar that takes its new bid
 * and ask from a FinInfo.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IBar : IDataBar, IBaseBar, IDateBar, ICloneable, IStorable
	{
		double Bid { get; }
		double Ask { get; }
		double BidQty { get; }
		double AskQty { get; }
		double StepPrice { get; }
		double Volatility { get; }
		double TheoreticalPrice { get; }
		IDataBar MakeAdditionalWithNewBidAsk(DateTime newTime, FinInfo fi);
	}
}
