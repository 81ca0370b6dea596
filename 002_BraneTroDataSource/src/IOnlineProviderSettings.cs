/*
 * Online provider settings that combine the schedule and licence key with an offline trade data
 * visibility flag.
 */
namespace BraneTro.DataSource
{
	public interface IOnlineProviderSettings : IScheduleSettings, ILicenseSettings
	{
		bool IsVisibleOfflineTradeData { get; set; }
	}
}
