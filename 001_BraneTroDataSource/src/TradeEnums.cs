/*
 * Enumerations of orders, trades, feeds and connection readiness.
 */
using System;

namespace BraneTro.DataSource
{
	public enum OrderType
	{
		/// <summary>
		/// Не задан: исполняется как лимитная заявка.
		/// </summary>
		None,
		Limit,
		Market,
		Stop,
		StopLimit,
		Take,
		Fictitious,
		FictitiousFall,
		FictitiousGrowth,
		FictitiousLimit,
		/// <summary>
		/// Aliases, declared last so that they do not shift the values after them.
		/// </summary>
		StopPrice = Stop,
		TakeProfit = Take,
	}

	public enum OrderStatus
	{
		Unknown, Active, Cancelled, Cancelling, Denied, Disabled, Executed, Expired, Failed, Filled, Forwarding,
		Inactive, ModificationFailed, PartiallyExecuted, PartlyFilled, Pending, PendingCancel, Refused, Rejected,
		Removed, ServerProcessing, StopActive, TransSuccessfull, Wait, Watching,
	}

	public enum TradeDirection : byte
	{
		None,
		Buy,
		Sell,
	}

	public enum TradeDataOperation
	{
		Add,
		/// <summary>
		/// New trades of the feed are added trades: SecDataHelper sends New, ConditionalHelper waits for Add.
		/// </summary>
		New = Add,
	}

	public enum QueueDataOperation
	{
		Clear,
		NewBuy,
		NewSell,
	}

	public enum ReadyForConnectState
	{
		Yes,
		NoLogin,
		SchedulerCanNotConnectToAskingLoginPassword,
		SchedulerRequeresSavePassword,
	}

	public enum TimeFrameUnit
	{
		Second,
		Minute,
		Hour,
		Day,
		Week,
		Month,
	}

	[Flags]
	public enum OrderParameters
	{
		None = 0,
		DonotCheckBalance = 1,
	}
}
