/*
 * Settings contract holding the licence key as a writable string.
 */
namespace BraneTro.DataSource
{
	public interface ILicenseSettings
	{
		string Key { get; set; }
	}
}
