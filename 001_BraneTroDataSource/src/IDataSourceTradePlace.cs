/*
 * Read-only view of a trading venue; TradePlace implements it.
 */
namespace BraneTro.DataSource
{
	public interface IDataSourceTradePlace
	{
		string Id { get; }
		string Name { get; }
		IDataSource DataSource { get; }
		string DSName { get; }

		bool AllowTrade { get; }
		bool IsRestricted { get; }
	}
}
