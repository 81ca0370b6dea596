/*
 * Settings contract holding the alternative server settings, readable and writable.
 */
using BraneTro.DataCommon.PropertyGrid;

namespace BraneTro.DataSource
{
	public interface IAltServerSettings
	{
		AltServerSettings AltServer { get; set; }
	}
}
