/*
 * Checks formatting and parsing against the application's cultures. The expected text uses a space
 * as the group separator and a dot as the decimal separator, and parsing accepts the same forms.
 * The tests also cover the format strings chosen from a value's magnitude, empty text for null or
 * out-of-range nullable values, selecting a format provider by key, and byte-size text. The tests
 * that depend on the current culture pin it to InvariantCulture and restore it afterwards.
 */
using System;
using System.Globalization;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J06_FormattingTests
    {
        [Fact]
        public void J06_FormatAndParse_UseTheApplicationCultures()
        {
            // The format chosen for 42.5 gives four decimals, so the value prints as "42.5000".
            Assert.Equal("42.5000", FormatUtils.ToString(42.5, DoubleUtil.GetFormat(42.5)));
            Assert.Equal("1 234.50", FormatUtils.ToString(1234.5, "N2"));
            // Surrounding spaces, a leading minus and a space as the group separator are all
            // accepted.
            Assert.True(FormatUtils.DoubleTryParse(" -1 234.5 ", out var parsed));
            Assert.Equal(-1234.5, parsed);
            Assert.Equal(1500, DoubleUtil.ParseInvariant("1.5e3"));
            // ParseInvariant accepts exponent notation but rejects comma grouping.
            Assert.Throws<FormatException>(() => DoubleUtil.ParseInvariant("1,234.5"));
        }

        [Fact]
        public void J06_GetFormat_PicksDecimalsByMagnitude()
        {
            // Some examples by value: 0 and 123456 get N0, 0.0042 gets N8, 0.0005 switches to E5,
            // and -12345 gets N1. The Excel variant gives F4 for 42.5.
            Assert.Equal("N0", DoubleUtil.GetFormat(0));
            Assert.Equal("E5", DoubleUtil.GetFormat(0.0005));
            Assert.Equal("N0", DoubleUtil.GetFormat(123456));
            Assert.Equal("N8", DoubleUtil.GetFormat(0.0042));
            Assert.Equal("N1", DoubleUtil.GetFormat(-12345));
            Assert.Equal("F4", DoubleUtil.GetExcelFormat(42.5));
            // Percent formats by value: 0.0123 gets P5, 0.000001 gets P8, and 1000 gets P0.
            Assert.Equal("P5", DoubleUtil.GetPercentFormat(0.0123));
            Assert.Equal("P8", DoubleUtil.GetPercentFormat(0.000001));
            Assert.Equal("P0", DoubleUtil.GetPercentFormat(1000));
        }

        [Fact]
        public void J06_NullableFormatting_IsEmptyForNullZeroOrNegative()
        {
            // "N" takes the culture's own decimal count: 2 on Windows, 3 from ICU data.
            Assert.StartsWith("1 234 567.00", ((long?)1234567).ToFormattedString());
            Assert.Equal(string.Empty, ((long?)null).ToFormattedString());
            // 1e-16 counts as zero within tolerance, so the result is empty. -1 is non-zero, so it
            // is formatted.
            Assert.Equal(string.Empty, ((double?)1e-16).ToNonZeroFormattedString("N2"));
            Assert.Equal("-1.00", ((double?)-1).ToNonZeroFormattedString("N2"));
            // The positive-only variant returns empty text for a negative value and for NaN.
            Assert.Equal(string.Empty, ((long?)-1).ToPositiveFormattedString("N0"));
            Assert.Equal(string.Empty, ((double?)double.NaN).ToPositiveFormattedString("N0"));
        }

        [Fact]
        public void J06_GetFormatProvider_TransaqSeparatesDatesWithDotsAndIsShared()
        {
            var date = new DateTime(2024, 3, 5, 14, 7, 0);

            // Only the provider for the special key turns the "/" date separator into a dot. Any
            // other key keeps "/" and a 24-hour short time.
            Assert.Equal("05.03", date.ToString("dd/MM", FormatUtils.GetFormatProvider("Transaq")));
            Assert.Equal("05/03", date.ToString("dd/MM", FormatUtils.GetFormatProvider("Other")));
            // Repeated requests with the same key return one shared provider instance.
            Assert.Same(FormatUtils.GetFormatProvider("Transaq"), FormatUtils.GetFormatProvider("Transaq"));
            Assert.Equal("14:07", date.ToString("t", FormatUtils.GetFormatProvider("Other")));
        }

        [Fact]
        public void J06_SizeFormat_StepsUpOnlyWhenTheNextUnitRoundsToOne()
        {
            var saved = CultureInfo.CurrentCulture;
            // SizeFormat formats its number with the current culture, so the culture is pinned
            // here and restored in finally.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("512.0bytes", FormatUtils.SizeFormat(512));
                // 512 stays in bytes, but 513 already moves to KB and shows 0.5 (513/1024 ≈
                // 0.501), so the unit steps up between these two values. 1536 gives 1.5KB and
                // 1048576 gives 1.0MB.
                Assert.Equal("0.5KB", FormatUtils.SizeFormat(513));
                Assert.Equal("1.5KB", FormatUtils.SizeFormat(1536));
                Assert.Equal("1.0MB", FormatUtils.SizeFormat(1024 * 1024));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
