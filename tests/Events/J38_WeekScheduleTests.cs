/*
 * Checks WeekSchedule: its XML round trip inside a settings object, lenient reading of day
 * elements, which day Current picks when an overnight session runs past midnight, the error flags
 * for sessions that run into the next day, and the NearestState text. Each At subclass pins both
 * the date and the time of day to a single fixed moment through the virtual clock members. Days
 * are indexed from Monday at 0. The second class changes RM.CurrentCulture and restores it
 * afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BraneTro.DataSource;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J38_WeekScheduleTests
    {
        /// <summary>A host settings class holding the schedule, as IScheduleSettings asks.</summary>
        public class Settings : IScheduleSettings
        {
            public WeekSchedule Schedule { get; set; }
            /// <summary>
            /// A property written after the schedule; it comes back as "next" only if reading the
            /// schedule consumes exactly its own element.
            /// </summary>
            public string After { get; set; }
        }

        /// <summary>The clock a WeekSchedule subclass may supply through its virtual members.</summary>
        private sealed class At : WeekSchedule
        {
            private readonly DateTime m_now;
            public At(DateTime now) { m_now = now; }
            protected override DateTime CurrentDate => m_now;
            protected override TimeSpan GetCurrentTime() => m_now.TimeOfDay;
        }

        private static TimeSpan H(double hours) => TimeSpan.FromHours(hours);

        /// <summary>
        /// Days[2] is the Wednesday, as the round-trip test shows, so index 0 is Monday and index 6
        /// is Sunday.
        /// </summary>
        private static void Set(WeekSchedule ws, int index, double start, double stop)
        {
            ws.Days[index].IsEnabled = true;
            ws.Days[index].Start = H(start);
            ws.Days[index].Stop = H(stop);
        }

        [Fact]
        public void J38_Schedule_RoundTripsInSettingsXml_AndGivesTheDayOfADate()
        {
            var ws = new WeekSchedule(false) { IsEnabled = true };
            Set(ws, 2, 10, 18.75);
            // A stop before the start makes an overnight day, read back as IsOverday.
            Set(ws, 4, 22, 2);
            var serializer = new XmlSerializer(typeof(Settings));
            var text = new StringWriter();
            serializer.Serialize(text, new Settings { Schedule = ws, After = "next" });

            var back = (Settings)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal("next", back.After);
            Assert.True(back.Schedule.IsEnabled);
            var wednesday = back.Schedule.GetScheduleForDate(new DateTime(2024, 6, 5));
            Assert.Equal(2, wednesday.DayOfWeekIndex);
            Assert.True(wednesday.IsEnabled);
            Assert.Equal(H(10), wednesday.Start);
            Assert.Equal(H(18.75), wednesday.Stop);
            Assert.True(back.Schedule.Days[4].IsOverday);
            Assert.False(back.Schedule.Days[0].IsEnabled);
            // A day that is never set keeps the default start of 9:55.
            Assert.Equal(new TimeSpan(9, 55, 0), back.Schedule.Days[0].Start);
        }

        [Theory]
        [InlineData("<Day Index='1' Enable='True' Start='-01:00:00' Stop='1.02:30:45'/>", true, 0, 2.5)]
        [InlineData("<Day Index='9' Enable='True' Start='01:00:00' Stop='02:00:00'/>", false, 9.0 + 55 / 60.0, 23.0 + 55 / 60.0)]
        [InlineData("<Day Index='1' Start='bad' Stop='03:00:00'/>", false, 9.0 + 55 / 60.0, 3)]
        public void J38_ReadXml_SkipsBadIndexes_ClampsNegativeSpans_AndKeepsOnlyHoursAndMinutesOfStop(string day, bool enabled, double start, double stop)
        {
            // First row: a negative Start is clamped to zero, and a Stop of "1.02:30:45" keeps
            // only 2 hours 30 minutes. Second row: index 9 is skipped, so day 1 keeps its defaults
            // of 9:55 and 23:55 and stays disabled. Third row: with no Enable the day stays
            // disabled, the bad Start keeps its default, and the Stop of 3 hours is read.
            var ws = new WeekSchedule(false);
            // The Day 6 element after the tested one checks that reading goes on past a skipped or
            // bad element.
            using var reader = XmlReader.Create(new StringReader("<S IsEnabled='True'>" + day + "<Day Index='6' Enable='True'/></S>"));
            // ReadXml is called with the reader already positioned on the S element.
            reader.MoveToContent();

            ws.ReadXml(reader);

            Assert.True(ws.IsEnabled);
            Assert.Equal(enabled, ws.Days[1].IsEnabled);
            Assert.Equal(H(start), ws.Days[1].Start);
            Assert.Equal(H(stop), ws.Days[1].Stop);
            Assert.True(ws.Days[6].IsEnabled);
        }

        [Theory]
        [InlineData(2024, 6, 7, 1, 3)]   // Friday 01:00: Friday's night session has not begun; Thursday is off
        [InlineData(2024, 6, 7, 23, 4)]  // Friday 23:00: inside Friday's session
        [InlineData(2024, 6, 8, 1, 4)]   // Saturday 01:00: Friday's session runs until 02:00
        [InlineData(2024, 6, 8, 3, 5)]   // Saturday 03:00: Saturday's day
        public void J38_Current_KeepsAnOvernightSessionOnTheDayItStarted(int y, int m, int d, int hour, int expectedIndex)
        {
            // Friday (index 4) runs overnight from 22:00 to 02:00, and Saturday (index 5) runs
            // from 10:00 to 18:00.
            var ws = new At(new DateTime(y, m, d, hour, 0, 0));
            Set(ws, 4, 22, 2);
            Set(ws, 5, 10, 18);

            Assert.Equal(expectedIndex, ws.Current.DayOfWeekIndex);
        }

        [Theory]
        [InlineData("<Day Index='1' Enable='True' Start='22:00:00' Stop='06:00:00'/><Day Index='2' Enable='True' Start='05:00:00' Stop='12:00:00'/>", 2, "Start", "PM.CrossError")]
        [InlineData("<Day Index='1' Enable='True' Start='22:00:00' Stop='06:00:00'/><Day Index='2' Enable='True' Start='07:00:00' Stop='12:00:00'/>", 2, "Start", null)]
        [InlineData("<Day Index='1' Enable='True' Start='10:00:00' Stop='18:00:00'/><Day Index='2' Enable='True' Start='05:00:00' Stop='12:00:00'/>", 2, "Start", null)]
        [InlineData("<Day Index='1' Enable='True' Start='22:00:00' Stop='06:00:00'/><Day Index='2' Enable='True' Start='05:00:00' Stop='12:00:00'/>", 1, "Stop", "PM.CrossError")]
        [InlineData("<Day Index='1' Enable='True' Start='22:00:00' Stop='06:00:00'/><Day Index='2' Enable='False' Start='05:00:00' Stop='12:00:00'/>", 1, "Stop", null)]
        [InlineData("<Day Index='6' Enable='True' Start='22:00:00' Stop='06:00:00'/><Day Index='0' Enable='True' Start='05:00:00' Stop='12:00:00'/>", 0, "Start", "PM.CrossError")]
        public void J38_DayErrors_FlagAnOvernightSessionRunningIntoTheNeighbour(string days, int index, string column, string expected)
        {
            // Day 1 runs 22:00 to 06:00, so an enabled day 2 starting at 05:00 overlaps it, and
            // both day 2's Start and day 1's Stop are flagged. A start at 07:00, a day 1 that is
            // not overnight, or a disabled day 2 gives null. Sunday running into Monday shows the
            // check wraps around the week.
            var ws = new WeekSchedule(false);
            using var reader = XmlReader.Create(new StringReader("<S>" + days + "</S>"));
            reader.MoveToContent();
            ws.ReadXml(reader);

            // The string indexer takes a column name and returns an error key or null.
            Assert.Equal(expected, ws.Days[index][column]);
        }
    }

    /// <summary>
    /// The test changes RM.CurrentCulture and puts it back in finally; the Global collection keeps
    /// it from running alongside other tests in that collection.
    /// </summary>
    [Collection("Global")]
    public class J38_NearestStateTests
    {
        private sealed class At : WeekSchedule
        {
            private readonly DateTime m_now;
            public At(DateTime now) { m_now = now; }
            protected override DateTime CurrentDate => m_now;
            protected override TimeSpan GetCurrentTime() => m_now.TimeOfDay;
        }

        /// <summary>
        /// Day 5 is the Wednesday and day 8 the Saturday. At Wednesday 12:00 the Wednesday window
        /// is named. At 22:00, after its stop, the next enabled day is the overnight Friday. At
        /// Saturday 12:00 Friday's session ended at 02:00, so the text wraps to the next Wednesday.
        /// With no day enabled the text is "Not defined".
        /// </summary>
        [Theory]
        [InlineData(5, 12, true, "Wed 10:00 - Wed 18:00")]
        [InlineData(5, 22, true, "Fri 22:00 - Sat 2:00")]
        [InlineData(8, 12, true, "Wed 10:00 - Wed 18:00")]
        [InlineData(5, 12, false, "Not defined")]
        public void J38_NearestState_NamesTodayUntilItsStop_ThenTheNextEnabledDay(int day, int hour, bool anyDay, string expected)
        {
            var culture = RM.CurrentCulture;
            // The invariant culture fixes the day names and time format that the expected strings
            // use.
            RM.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var ws = new At(new DateTime(2024, 6, day, hour, 0, 0));
                ws.Days[2].IsEnabled = anyDay;
                ws.Days[2].Start = TimeSpan.FromHours(10);
                ws.Days[2].Stop = TimeSpan.FromHours(18);
                ws.Days[4].IsEnabled = anyDay;
                ws.Days[4].Start = TimeSpan.FromHours(22);
                ws.Days[4].Stop = TimeSpan.FromHours(2);

                Assert.Equal(expected, ws.NearestState);
            }
            finally
            {
                RM.CurrentCulture = culture;
            }
        }
    }
}
