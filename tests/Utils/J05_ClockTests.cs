/*
 * Checks the test clock in DateTimeUtils, conversion to Moscow time, and UnixTime conversions in
 * both directions. Setting the static Today switches the clock into test mode and shifts Now,
 * Today and the AppUtils day helpers together. That state is shared, which is why the class is in
 * the "Global" collection and resets the private fields by reflection afterwards.
 */
using System;
using System.Reflection;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J05_ClockTests
    {
        [Fact]
        public void J05_TestingShift_MovesNowTodayAndDayHelpers()
        {
            try
            {
                // Today is set with a time part. It reads back truncated to midnight, while Now
                // starts at the set time and moves on with real elapsed time, hence the one-minute
                // range.
                DateTimeUtils.Today = new DateTime(2020, 3, 15, 10, 0, 0);

                Assert.True(DateTimeUtils.IsTesting);
                Assert.Equal(new DateTime(2020, 3, 15), DateTimeUtils.Today);
                Assert.InRange(DateTimeUtils.Now, new DateTime(2020, 3, 15, 10, 0, 0), new DateTime(2020, 3, 15, 10, 1, 0));
                // The day helpers follow the shifted clock. End of day is 23:59:59 of the pinned
                // day, and midnight yesterday is 00:00 of the day before.
                Assert.Equal(new DateTime(2020, 3, 15, 23, 59, 59), AppUtils.EndOfCurrentDay);
                Assert.Equal(new DateTime(2020, 3, 14), AppUtils.MidnightYesterday);
            }
            finally
            {
                // Nothing public ends test mode, so the clock is put back as it was before the test.
                typeof(DateTimeUtils).GetField("s_today", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                typeof(DateTimeUtils).GetField("s_shift", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, TimeSpan.Zero);
            }
        }

        [Fact]
        public void J05_GetMoscowTime_UsesTheOffsetOfThatInstant()
        {
            Assert.NotNull(DateTimeUtils.MoscowTimeZone);
            // A UTC noon in winter converts to 15:00, a three-hour offset.
            Assert.Equal(new DateTime(2024, 1, 1, 15, 0, 0), DateTimeUtils.GetMoscowTime(new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc)));
            // Moscow kept UTC+4 all year from 2011 to 2014.
            Assert.Equal(new DateTime(2013, 1, 10, 16, 0, 0), DateTimeUtils.GetMoscowTime(new DateTime(2013, 1, 10, 12, 0, 0, DateTimeKind.Utc)));
            // A Local-kind input gives the same result as its UTC equivalent, so the conversion
            // takes the input's Kind into account.
            var local = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Local);
            Assert.Equal(DateTimeUtils.GetMoscowTime(local.ToUniversalTime()), DateTimeUtils.GetMoscowTime(local));
        }

        [Fact]
        public void J05_UnixTime_ConvertsBothWaysAndClampsBeforeEpoch()
        {
            // The instant is 90.75 s past the epoch. The whole-second conversion truncates it to
            // 90, and the millisecond conversion gives 90750.
            var time = UnixTime.UnixEpoch.AddSeconds(90.75);

            Assert.Equal(90u, UnixTime.GetFromDateTime(time));
            Assert.Equal(90750L, UnixTime.GetFromDateTimeMs(time));
            Assert.Equal(UnixTime.UnixEpoch.AddSeconds(90), UnixTime.ConvertToDateTime(90u));
            // A negative seconds value still yields a UTC-kind DateTime.
            Assert.Equal(DateTimeKind.Utc, UnixTime.ConvertToDateTime(-90L).Kind);
            // An instant before the epoch clamps to 0 instead of wrapping the unsigned result.
            Assert.Equal(0u, UnixTime.GetFromDateTime(new DateTime(1969, 12, 31)));
        }
    }
}
