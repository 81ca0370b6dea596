/*
 * A source that takes orders and reports orders, trades and transactions; IPortfolioSource adds
 * accounts and balances.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	public interface ITradeSource
	{
		string Name { get; }
		DateTime ServerTime { get; }
		bool IsServerTimeWasAproximated { get; }
		bool IsConnected { get; }
		/// <summary>
		/// DetachTradeEvents takes the same three handlers, so a caller detaches with the delegates
		/// it attached.
		/// </summary>
		void AttachTradeEvents(BlockDelegate<OrderInfo> orderInfo, BlockDelegate<TradeWithOwner> tradeInfo, TransactionDelegate transactionInfo);
		void DetachTradeEvents(BlockDelegate<OrderInfo> orderInfo, BlockDelegate<TradeWithOwner> tradeInfo, TransactionDelegate transactionInfo);
		/// <summary>
		/// Price and slippage are nullable. OrderType.None is executed as a limit order.
		/// CommentInfoWithPortfolioId implements the comment type. The parameters are flags, so
		/// OrderParameters.DonotCheckBalance can be combined with others.
		/// </summary>
		TradeNumber NewOrder(IDataSourceSecurity security, Account account, OrderType type, bool isBuy, double? price, double? slippage, double quantity, ICommentInfoWithPortfolio comment, DateTime endDate, OrderParameters parameters);
		ISecurityData GetSecurityData(IDataSourceSecurity security);
	}

	public interface IPortfolioSourceBase
	{
		Account GetAccountOrStub(string accountId);
	}

	/// <summary>
	/// A portfolio source is both a trade source and an account lookup, so one object places orders
	/// and reports accounts and balances.
	/// </summary>
	public interface IPortfolioSource : IPortfolioSourceBase, ITradeSource
	{
		IEnumerable<Account> Accounts { get; }
		/// <summary>
		/// DetachAccountEvents takes the same two handlers that were attached.
		/// </summary>
		void AttachAccountEvents(AccountAddedDelegate accountAdded, BalanceDelegate balance);
		void DetachAccountEvents(AccountAddedDelegate accountAdded, BalanceDelegate balance);
		void CancelOrder(OrderInfo order);
		event ConnectionStateChangeHandler ConnectionStateChanged;
		DateTime GetAccountSessionStart(string accountId);
		BalanceInfo GetBalance(string accountId, IDataSourceSecurity security);
		BalanceInfo GetBalanceCurrency(string accountId, IDataSourceSecurity security);
		/// <summary>
		/// Same signature as ISecuritiesInfo.GetSecurityById.
		/// </summary>
		IDataSourceSecurity GetSecurityById(string id);
		bool IsReady { get; }
	}
}
