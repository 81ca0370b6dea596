/*
 * Result of a limit check. Unset (0) is also the enum's default value, so a fresh result reads as
 * not yet checked.
 */
namespace BraneTro.DataSource
{
	public enum CheckLimitState
	{
		Unset = 0,
		Unknown = Unset,
		Completed = 1,
		Failed = 2,
	}
}
