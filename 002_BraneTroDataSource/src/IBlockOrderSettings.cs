/*
 * Settings contract holding an integer BlockOrders value, readable and writable.
 */
namespace BraneTro.DataSource
{
	public interface IBlockOrderSettings
	{
		int BlockOrders { get; set; }
	}
}
