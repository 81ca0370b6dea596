/*
 * Bar interval units with localized descriptions.
 */
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public enum DataIntervals
	{
		/// <summary>
		/// Calendar units longer than a day are negative, DAYS is 0 and units shorter than a day
		/// are positive. TICK, VOLUME and PRICERANGE follow as units that are not based on time.
		/// </summary>
		[LocalizeDescription("DataIntervals.MONTHS")]
		MONTHS = -2,
		[LocalizeDescription("DataIntervals.WEEKS")]
		WEEKS = -1,
		[LocalizeDescription("DataIntervals.DAYS")]
		DAYS = 0,
		[LocalizeDescription("DataIntervals.MINUTE")]
		MINUTE = 1,
		[LocalizeDescription("DataIntervals.SECONDS")]
		SECONDS = 2,
		[LocalizeDescription("DataIntervals.TICK")]
		TICK = 3,
		TICKS = TICK,
		[LocalizeDescription("DataIntervals.VOLUME")]
		VOLUME = 4,
		[LocalizeDescription("DataIntervals.PRICERANGE")]
		PRICERANGE = 5,
	}
}
