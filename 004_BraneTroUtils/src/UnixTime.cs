/*
 * Converts between DateTime values and Unix time, in whole seconds as uint or milliseconds as
 * long, counted from the UTC epoch held in s_unixEpoch.
 */
using System;

namespace BraneTro.Utils
{
    public static class UnixTime
    {
        private static readonly DateTime s_unixEpoch
            = new DateTime(year: 1970, month: 1, day: 1, hour: 0, minute: 0, second: 0, millisecond: 0, kind: DateTimeKind.Utc);

        public static uint Now
        {
            get { return GetFromDateTime(DateTime.UtcNow); }
        }

        public static DateTime UnixEpoch
        {
            get { return s_unixEpoch; }
        }

        public static uint GetFromDateTime(DateTime d)
        {
            // The comparison uses ticks only and ignores Kind; anything earlier than the epoch
            // clamps to 0.
            if (d < s_unixEpoch)
                return 0;
            var utcTime = MakeUtcTime(d);
            return (uint)(utcTime - s_unixEpoch).TotalSeconds;
        }

        public static DateTime MakeUtcTime(DateTime d)
        {
            // Copies the calendar fields down to the second and labels them UTC without applying
            // any offset. Milliseconds are therefore dropped, and a Local time's clock reading is
            // read as if it were UTC.
            return new DateTime(year: d.Year, month: d.Month, day: d.Day, hour: d.Hour, minute: d.Minute, second: d.Second, kind: DateTimeKind.Utc);
        }

        public static long GetFromDateTimeMs(DateTime d)
        {
            // Adds back the milliseconds that MakeUtcTime drops: a time 90.75 seconds after the
            // epoch gives 90 * 1000 + 750 = 90750.
            return GetFromDateTime(d) * 1000L + d.Millisecond;
        }

        public static DateTime ConvertToDateTime(uint unixtime)
        {
            return s_unixEpoch.AddSeconds(unixtime);
        }

        public static DateTime ConvertToDateTime(long unixtime)
        {
            // Negative values land before the epoch; both overloads return a Utc-kind DateTime.
            return s_unixEpoch.AddSeconds(unixtime);
        }
    }
}
