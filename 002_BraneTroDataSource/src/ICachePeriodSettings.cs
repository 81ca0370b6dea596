/*
 * Settings contract exposing the cache period restrictions as a read-only property.
 */
namespace BraneTro.DataSource
{
	public interface ICachePeriodSettings
	{
		CachePeriodRestrictions CachePeriodRestrictions { get; }
	}
}
