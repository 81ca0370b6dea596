/*
 * Lets a caller trigger a data request through RaiseReguest.
 */
namespace BraneTro.DataSource
{
	public interface IDataByRequest
	{
		void RaiseReguest();
	}
}
