/*
 * Receives trade, order, account and balance events from alternative sources. AltSourceNewTrade
 * and AltSourceOrderCreated match BlockDelegate<T>, AltSourceAccountAdded matches
 * AccountAddedDelegate, and AltSourceBalance matches BalanceDelegate. AltSourceOperationInfo takes
 * no source argument, since TransactionInfo carries its own DataSource.
 */
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Обработка торговых событий для альтернативных источников (обработка аккуратней с потоками, но результат и тот же)
	/// </summary>
	public interface IAltSourceTradeSubscriber
	{
		void AltSourceOperationInfo(TransactionInfo info);
		void AltSourceNewTrade(ITradeSource ds, IList<TradeWithOwner> infos);
		void AltSourceOrderCreated(ITradeSource ds, IList<OrderInfo> infos);
		void AltSourceAccountAdded(IPortfolioSourceBase data, Account info);
		void AltSourceBalance(IPortfolioSourceBase data, BalanceInfo info, bool remove);
	}
}
