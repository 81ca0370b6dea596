/*
 * Computes the start and end of the bar that contains a given time for a fixed time frame.
 * GetFirstBounds works from scratch by stepping forward from midnight. GetBounds either snaps
 * straight to the grid for frames under a day, or moves bounds passed in by ref forward. For
 * frames of a day or longer it therefore needs a previous result, for example from GetFirstBounds,
 * as its starting point.
 */
using System;
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
	public static class TimeFrameUtils
	{
		private static readonly TimeSpan s_oneDay = TimeSpan.FromDays(1);

		public static void GetFirstBounds(TimeSpan timeFrame, DateTime barDateTime, out DateTime firstDateTime, out DateTime lastDateTime)
		{
			if (timeFrame <= TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(timeFrame));

			// Steps from midnight plus one frame until the end passes barDateTime. With a 7-minute
			// frame at 00:15 the ends tried are 00:07, 00:14 and 00:21, so the bar is 00:14–00:21.
			lastDateTime = barDateTime.Date + timeFrame;
			while (lastDateTime <= barDateTime)
			{
				lastDateTime = lastDateTime + timeFrame;
			}
			firstDateTime = lastDateTime - timeFrame;
			// An intraday bar that would cross midnight is cut at midnight. With a 7-minute frame
			// at 23:58 the bar starts at 23:55, and its end is clipped from 00:02 to 00:00 of the
			// next day.
			if (timeFrame < s_oneDay && lastDateTime.Date > firstDateTime.Date && lastDateTime.TimeOfDay > TimeSpan.Zero)
			{
				lastDateTime = lastDateTime.Date;
			}
		}

		public static void GetBounds(TimeSpan timeFrame, DateTime barDateTime, ref DateTime firstDateTime, ref DateTime lastDateTime)
		{
			if (timeFrame <= TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(timeFrame));

			if (timeFrame < s_oneDay)
			{
				// Floors the time of day to a multiple of the frame, so a 15-minute frame at 10:37
				// gives 10:30–10:45. The incoming ref values are ignored on this path.
				firstDateTime = barDateTime.Date + TimeSpan.FromTicks((barDateTime.TimeOfDay.Ticks / timeFrame.Ticks) * timeFrame.Ticks);
				lastDateTime = firstDateTime + timeFrame;
				if (lastDateTime.Date > firstDateTime.Date && lastDateTime.TimeOfDay > TimeSpan.Zero)
				{
					lastDateTime = lastDateTime.Date; 
				} 
			}
			else
			{
				// Both bounds shift forward by whole frames until lastDateTime passes barDateTime.
				// They stay unchanged if it already does, and they are never moved backwards.
				while (lastDateTime <= barDateTime)
				{
					firstDateTime = firstDateTime + timeFrame;
					lastDateTime = lastDateTime + timeFrame;
				}
			}
		}
	}
}
