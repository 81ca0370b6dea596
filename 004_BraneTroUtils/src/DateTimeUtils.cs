/*
 * Supplies the application clock and the Moscow and Irkutsk time zones. Today and Now read the
 * system clock until Today is set. After that, Now runs from the set value at real speed, and the
 * AppUtils date helpers follow it. The static constructor resolves each zone by Windows id, by
 * IANA id for Moscow only, then by scanning system zones, and finally from a built-in serialized
 * description. GetMoscowTime converts a local or UTC time to Moscow time by way of UTC.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.Utils
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Set only by the Today setter and never cleared, so test mode lasts for the rest of the
        /// process.
        /// </summary>
        private static DateTime? s_today;
        /// <summary>
        /// Real time minus the value given to Today; Now subtracts it.
        /// </summary>
        private static TimeSpan s_shift;

        private readonly static TimeZoneInfo s_moscowTimeZone;
        /// <summary>
        /// Fallback read with FromSerializedString when no system zone matches.
        /// </summary>
        private const string SerializedMoscowTimeZoneInfo = "Russian Standard Time;180;(UTC+03:00) Moscow, St. Petersburg, Volgograd (RTZ 2);Russia TZ 2 Standard Time;Russia TZ 2 Daylight Time;[01:01:0001;12:31:2010;60;[0;02:00:00;3;5;0;];[0;03:00:00;10;5;0;];][01:01:2011;12:31:2011;60;[0;02:00:00;3;5;0;];[0;00:00:00;1;1;6;];][01:01:2012;12:31:2012;0;[1;00:00:00;1;1;];[1;00:00:00.001;1;1;];60;][01:01:2013;12:31:2013;0;[1;00:00:00;1;1;];[1;00:00:00.001;1;1;];60;][01:01:2014;12:31:2014;60;[0;00:00:00;1;1;3;];[0;02:00:00;10;5;0;];];";

        private readonly static TimeZoneInfo s_irkutskTimeZone;
        private const string SerializedIrkutskTimeZoneInfo = "North Asia East Standard Time;480;(UTC+08:00) Irkutsk (RTZ 7);Russia TZ 7 Standard Time;Russia TZ 7 Daylight Time;[01:01:0001;12:31:2010;60;[0;02:00:00;3;5;0;];[0;03:00:00;10;5;0;];][01:01:2011;12:31:2011;60;[0;02:00:00;3;5;0;];[0;00:00:00;1;1;6;];][01:01:2012;12:31:2012;0;[1;00:00:00;1;1;];[1;00:00:00.001;1;1;];60;][01:01:2013;12:31:2013;0;[1;00:00:00;1;1;];[1;00:00:00.001;1;1;];60;][01:01:2014;12:31:2014;60;[0;00:00:00;1;1;3;];[0;02:00:00;10;5;0;];];";

        static DateTimeUtils()
        {
            try
            {
                // Tries the Windows zone id first.
                s_moscowTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Russian Standard Time");
                var str = s_moscowTimeZone.ToSerializedString();
            }
            catch (Exception)
            {
                // On hosts without the Windows id, the IANA id is tried; without that one too, the
                // zone stays null for the scan below.
                try
                {
                    s_moscowTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Moscow");
                }
                catch (Exception)
                {
                }
            }

            if (s_moscowTimeZone == null)
            {
                try
                {
                    var tzis = TimeZoneInfo.GetSystemTimeZones();
                    foreach (var t in tzis)
                    {
                        // Matches on standard name or id, ignoring case.
                        if (t.StandardName.Equals("Russian Standard Time", StringComparison.InvariantCultureIgnoreCase) ||
                            t.Id.Equals("Russian Standard Time", StringComparison.InvariantCultureIgnoreCase))
                        {
                            s_moscowTimeZone = t;
                            break;
                        }
                    }

                    if (s_moscowTimeZone == null)
                    {
                        // Last resort: build the zone from the serialized text. A failure here is
                        // swallowed and leaves the zone null.
                        s_moscowTimeZone = TimeZoneInfo.FromSerializedString(SerializedMoscowTimeZoneInfo);
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // Irkutsk gets no IANA attempt; a failure falls through to the scan below.
                s_irkutskTimeZone = TimeZoneInfo.FindSystemTimeZoneById("North Asia East Standard Time");
                var str = s_irkutskTimeZone.ToSerializedString();
            }
            catch (Exception)
            {
            }

            if (s_irkutskTimeZone == null)
            {
                try
                {
                    var tzis = TimeZoneInfo.GetSystemTimeZones();
                    foreach (var t in tzis)
                    {
                        // This scan checks a different standard name from the id, unlike the
                        // Moscow scan.
                        if (t.StandardName.Equals("Russia TZ 7 Standard Time", StringComparison.InvariantCultureIgnoreCase) ||
                            t.Id.Equals("North Asia East Standard Time", StringComparison.InvariantCultureIgnoreCase))
                        {
                            s_irkutskTimeZone = t;
                            break;
                        }
                    }

                    if (s_irkutskTimeZone == null)
                    {
                        // If this also fails, IrkutskTimeZone stays null.
                        s_irkutskTimeZone = TimeZoneInfo.FromSerializedString(SerializedIrkutskTimeZoneInfo);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool IsTesting
        {
            // True once Today has been set.
            get { return s_today.HasValue; }
        }

        public static DateTime Today
        {
            get
            {
                return s_today ?? DateTime.Today;
            }
            set
            {
                // Today keeps only the date part.
                s_today = new DateTime(value.Year, value.Month, value.Day);
                // The shift uses the full value, time included: a value six hours behind real time
                // keeps Now six hours behind as time passes.
                s_shift = DateTime.Now - value;
            }
        }

        public static DateTime Now
        {
            get
            {
                if (s_today.HasValue) return DateTime.Now - s_shift;
                return DateTime.Now;
            }
        }

        public static TimeZoneInfo MoscowTimeZone { get { return s_moscowTimeZone; } }
        
        public static TimeZoneInfo IrkutskTimeZone {get { return s_irkutskTimeZone; }}

        public static DateTime GetMoscowTime(DateTime now)
{
            TimeZoneInfo timeZone;
            var kind = now.Kind;
            // Local and Unspecified inputs are both read as local time.
            if (kind == DateTimeKind.Local || kind ==DateTimeKind.Unspecified) timeZone = TimeZoneInfo.Local;
            else
            if (kind == DateTimeKind.Utc) timeZone = TimeZoneInfo.Utc;
            else throw new NotImplementedException("Появилась ещё какая-то таймзона? Kind:" + kind);

            var sourceOffset = timeZone.GetUtcOffset(now);
            // Subtracting the source offset gives UTC: 12:00 local at UTC+5 becomes 07:00.
            var utc = now - sourceOffset;

            var moscowOffset = s_moscowTimeZone.GetUtcOffset(utc);
            // Adds Moscow's offset at that instant: 07:00 plus 3 hours gives 10:00.
            var moscow = utc + moscowOffset;
            return moscow;
        }

        #region

        public class DescendDateTimeComparer : IComparer<DateTime>
        {

            public int Compare(DateTime x, DateTime y)
            {
                // Reversed order, so sorting puts the latest time first: 1, 3 and 2 o'clock sort
                // to 3, 2, 1.
                return x < y ? 1 : x == y ? 0 : -1;
            }
        }

        public class DescendTimeSpanComparer : IComparer<TimeSpan>
        {

            public int Compare(TimeSpan x, TimeSpan y)
            {
                // Same reversal for durations, so the longest comes first.
                return x < y ? 1 : x == y ? 0 : -1;
            }
        }

        #endregion

    }
}
