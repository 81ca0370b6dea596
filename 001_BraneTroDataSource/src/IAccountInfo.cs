/*
 * Exposes the account an item belongs to; TradeWithOwner implements it.
 */
namespace BraneTro.DataSource
{
	public interface IAccountInfo
	{
		Account Account { get; }
	}
}
