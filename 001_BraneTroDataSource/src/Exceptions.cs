/*
 * Argument exceptions for bar-interval mismatches. Each message is a resource string formatted
 * with the offending interval or intervals and a comma-separated list of expected DataIntervals
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public sealed class InvalidOutputDataIntervalException : ArgumentException
	{
		/// <summary>
		/// The resource text supplies the placeholders; string.Format throws FormatException if it
		/// references an index beyond the two arguments.
		/// </summary>
		public InvalidOutputDataIntervalException(DataIntervals dataInterval, params DataIntervals[] expectedDataIntervals)
			: base(string.Format(RM.GetString("BarUtils.InvalidOutputDataInterval"), dataInterval, ToString(expectedDataIntervals)))
		{
		}

		private static string ToString(IEnumerable<DataIntervals> dataIntervals)
		{
			// Joins descriptions with ", ", so passing no expected intervals leaves that slot of
			// the message empty.
			return string.Join(", ", dataIntervals.Select(item => item.GetDescription()));
		}
	}

	public sealed class InvalidIntervalsException : ArgumentException
	{
		public InvalidIntervalsException(Interval fromInterval, Interval toInterval, params DataIntervals[] expectedDataIntervals)
			: base(string.Format(RM.GetString("BarUtils.InvalidIntervals"), fromInterval, toInterval, ToString(expectedDataIntervals)))
		{
		}

		private static string ToString(IEnumerable<DataIntervals> dataIntervals)
		{
			return string.Join(", ", dataIntervals.Select(item => item.GetDescription()));
		}
	}
}
