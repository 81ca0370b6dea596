/*
 * Checks the weekly restart schedule: EventWeekSchedule holds a master flag and seven
 * EventDaySchedule entries, each with three start slots that have their own enable flags. From the
 * asserts, day indexes run from Monday as 0 to Sunday as 6. The tests cover an XmlSerializer round
 * trip with value equality, finding the schedule for a date, choosing the next start, independent
 * clones with change notification, and the summary text.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J08_RestartScheduleTests
    {
        [Fact]
        public void J08_WeekSchedule_XmlRoundTripKeepsEveryDay()
        {
            // In a fresh schedule the master flag is off. From the asserts, day 6 is enabled while
            // days 0 and 3 are not.
            var week = new EventWeekSchedule { IsEnabled = true };
            // Non-default values are set in two different days, so the round trip has to carry
            // more than one day.
            week.Days[1].Start2 = new TimeSpan(18, 30, 0);
            week.Days[1].IsEnabled2 = true;
            week.Days[6].IsEnabled = false;
            var serializer = new XmlSerializer(typeof(EventWeekSchedule));
            var text = new StringWriter();
            serializer.Serialize(text, week);

            var back = (EventWeekSchedule)serializer.Deserialize(new StringReader(text.ToString()));

            // Equality and hash codes compare content, so the deserialized copy matches the
            // original.
            Assert.Equal(week, back);
            Assert.Equal(week.GetHashCode(), back.GetHashCode());
            // The date is a Tuesday, which maps to index 1. Its nearest start after 00:00 is the
            // edited 18:30 slot.
            var tuesday = back.GetScheduleForDate(new DateTime(2024, 3, 5));
            Assert.Equal(1, tuesday.DayOfWeekIndex);
            Assert.Equal(new TimeSpan(18, 30, 0), tuesday.GetNearestStart(TimeSpan.Zero));
        }

        [Fact]
        public void J08_GetScheduleForDate_NeedsMasterFlagAndAnEnabledDay()
        {
            var week = new EventWeekSchedule();
            // With the master flag off, no date has a schedule. This date is a Sunday, index 6.
            Assert.Null(week.GetScheduleForDate(new DateTime(2024, 3, 10)));

            week.IsEnabled = true;
            Assert.Equal(6, week.GetScheduleForDate(new DateTime(2024, 3, 10)).DayOfWeekIndex);

            week.Days[6].IsEnabled = false;
            Assert.Null(week.GetScheduleForDate(new DateTime(2024, 3, 10)));
            // Current returns null as well in this state.
            Assert.Null(week.Current);
        }

        [Fact]
        public void J08_GetNearestStart_TakesEarliestEnabledSlotStrictlyLater()
        {
            // Slot order is not time order, because slot 2 at 06:00 is earlier than slot 1 at
            // 09:00. From 07:00 the nearest start is 09:00. From exactly 09:00 it is 12:00, since
            // the start must be strictly later. From 12:00 nothing is left, and TimeSpan.MinValue
            // marks that case.
            var day = new EventDaySchedule(2, true, new TimeSpan(9, 0, 0))
            {
                Start2 = new TimeSpan(6, 0, 0), IsEnabled2 = true,
                Start3 = new TimeSpan(12, 0, 0), IsEnabled3 = true
            };

            Assert.Equal(new TimeSpan(9, 0, 0), day.GetNearestStart(new TimeSpan(7, 0, 0)));
            Assert.Equal(new TimeSpan(12, 0, 0), day.GetNearestStart(new TimeSpan(9, 0, 0)));
            Assert.Equal(TimeSpan.MinValue, day.GetNearestStart(new TimeSpan(12, 0, 0)));
        }

        [Fact]
        public void J08_Clones_AreEqualButEditedWithoutTouchingTheOriginal()
        {
            var week = new EventWeekSchedule();
            var raised = 0;
            // Counts the PropertyChanged events raised by the original schedule.
            week.PropertyChanged += (s, e) => raised++;

            var day = (EventDaySchedule)week.Days[0].Clone();
            var copy = (EventWeekSchedule)week.Clone();
            Assert.Equal(week.Days[0], day);
            Assert.Equal(week, copy);
            // Edits to either clone reach neither the original nor its event, so the clones hold
            // their own day objects. A change on the original's own day then raises the event
            // exactly once.
            day.IsEnabled = true;
            copy.Days[3].IsEnabled = true;

            Assert.Equal(0, raised);
            Assert.False(week.Days[0].IsEnabled);
            Assert.False(week.Days[3].IsEnabled);
            week.Days[0].IsEnabled = true;
            Assert.Equal(1, raised);
        }

        [Fact]
        public void J08_ToString_NamesTheNextStartStillAhead()
        {
            var week = new EventWeekSchedule();
            // "Not used" appears while the master flag is off. "Not defined" appears when the flag
            // is on but no enabled start lies ahead.
            Assert.Equal("Not used", week.ToString());

            week.IsEnabled = true;
            week.Days[6].IsEnabled = false;
            Assert.Equal("Not defined", week.ToString());

            // Today: one slot already passed at midnight and one still ahead at 23:59:59.
            var today = week.Days[DateTime.Now.DayOfWeek.GetDayOfWeekIndex()];
            today.Start = TimeSpan.Zero;
            today.IsEnabled = true;
            today.Start2 = new TimeSpan(23, 59, 59);
            today.IsEnabled2 = true;

            // The text is the day name followed by the start in the short-time pattern. The 00:00
            // slot has already passed, so 23:59:59 is the one named. Wrapping the ticks in a
            // DateTime allows the TimeSpan to be formatted with "t".
            var expected = FormatUtils.ConvertDayOfWeekToString(DateTime.Now) + " " + new DateTime(today.Start2.Ticks).ToString("t");
            Assert.Equal(expected, week.ToString());
        }
    }
}
