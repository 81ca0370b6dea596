/*
 * Event delegate signatures shared by data, trade and portfolio sources.
 */
namespace BraneTro.DataSource
{
	public delegate void AccountAddedDelegate(IPortfolioSourceBase data, Account info);

	public delegate void BalanceDelegate(IPortfolioSourceBase data, BalanceInfo info, bool remove);

	/// <summary>
	/// Delivers a batch of items of type T from one trade source in a single call.
	/// </summary>
	public delegate void BlockDelegate<T>(ITradeSource ds, System.Collections.Generic.IList<T> infos);

	/// <summary>
	/// Passes the security feed, the operation kind and the affected trades together.
	/// </summary>
	public delegate void BlockTradeDelegate(ISecurityData data, TradeDataOperation operation, System.Collections.Generic.IEnumerable<ITrade> trade);

	/// <summary>
	/// Factory that ICache.Get can call to produce an entry for a key.
	/// </summary>
	public delegate T CacheObjectMaker<out T>();

	public delegate void ConnectionStateChangeHandler(IConnectable ds, DSConnectionState oldState, DSConnectionState newState);

	public delegate void ConnectionTrafficHandler(IConnectable ds, int blockLength);

	/// <summary>
	/// Single-item counterpart of BlockDelegate&lt;T&gt;.
	/// </summary>
	public delegate void DSDelegate<in T>(ITradeSource ds, T info);

	public delegate void NetBarsDelegate(ISecurityData data, System.Collections.Generic.List<IDataBar> bars);

	public delegate void NetQueueDelegate(ISecurityData data, QueueDataOperation operation, System.Collections.Generic.IList<QueueData> queue);

	public delegate void NewFinInfoDelegate(ISecurityData data, FinInfo finInfo);

	public delegate void TransactionDelegate(TransactionInfo info);

	public delegate void NewSecuritiesInfo(System.Collections.Generic.IEnumerable<IDataSourceSecurity> securities);

	public delegate void SettingsChangedHandler(object sender, System.EventArgs e);
}
