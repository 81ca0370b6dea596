/*
 * Checks the tolerance-based comparisons in DoubleUtil, its rounding helpers, and EquatableDouble.
 * EquatableDouble treats values within its precision as one value for equality, ordering, hashing
 * and its TypeConverter. The examples fix the tolerance: noise of about 1e-16 counts as equal,
 * while a difference of 1e-4 does not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J07_DoubleComparisonTests
    {
        [Fact]
        public void J07_AreClose_ToleratesRoundingNoiseOnly()
        {
            // 0.1 + 0.2 is 0.30000000000000004 in binary floating point, and AreClose still
            // accepts it as 0.3.
            Assert.True(DoubleUtil.AreClose(0.1 + 0.2, 0.3));
            Assert.False(DoubleUtil.AreClose(1.0, 1.0001));
        }

        [Fact]
        public void J07_ComparisonFamily_HandlesNullsBandsAndSpecialValues()
        {
            // For nullable inputs, two nulls are close and null against a value is not.
            // AreDiffCheckZero treats null like zero: it differs from 5 but not from 0.
            Assert.True(DoubleUtil.AreClose((double?)null, null));
            Assert.False(DoubleUtil.AreClose(null, (double?)1));
            Assert.False(DoubleUtil.AreDiffCheckZero(null, 0));
            Assert.True(DoubleUtil.AreDiffCheckZero(null, 5));
            // NaN is not close even to itself.
            Assert.False(DoubleUtil.AreClose(double.NaN, double.NaN));
            Assert.False(DoubleUtil.LessThan(1.0, 1.0 + 1e-16));
            // With a third argument of 1.0, 2.0 is not reported greater than 1.5, and 1.5 counts
            // as greater-or-close to 2.0. Differences within that band are therefore treated as
            // equal.
            Assert.False(DoubleUtil.GreaterThan(2.0, 1.5, 1.0));
            Assert.True(DoubleUtil.GreaterThanOrClose(1.5, 2.0, 1.0));
            // 1e-16 is zero within tolerance and therefore not positive. Positive infinity is not
            // counted as positive either.
            Assert.True(DoubleUtil.IsZero(1e-16));
            Assert.False(DoubleUtil.IsPositive(1e-16));
            Assert.False(DoubleUtil.IsPositive(double.PositiveInfinity));
            // A negated NaN is still NaN, while negative infinity is not NaN.
            Assert.True(DoubleUtil.IsNaN(-double.NaN));
            Assert.False(DoubleUtil.IsNaN(double.NegativeInfinity));
        }

        [Fact]
        public void J07_Rounding_ToStepSignificantDigitsAndDecimalPlaces()
        {
            // 1.237 / 0.05 = 24.74, which rounds to 25 steps, giving 1.25. 0.125 / 0.25 = 0.5, a
            // midpoint, and it goes to 0 steps, the even neighbour.
            Assert.Equal(1.25, DoubleUtil.RoundToStep(1.237, 0.05), 12);
            Assert.Equal(0.0, DoubleUtil.RoundToStep(0.125, 0.25));
            // 12345 to 2 significant digits gives 12000. -0.012345 to 3 keeps its sign and gives
            // -0.0123.
            Assert.Equal(12000, DoubleUtil.RoundToSignificantDigits(12345, 2), 9);
            Assert.Equal(-0.0123, DoubleUtil.RoundToSignificantDigits(-0.012345, 3), 12);
            // The decimal places needed: 2 for 0.01, 8 for 1e-8, and 0 for a whole number.
            Assert.Equal(2, DoubleUtil.GetDecimalPlaces(0.01));
            Assert.Equal(8, DoubleUtil.GetDecimalPlaces(1e-8));
            Assert.Equal(0, DoubleUtil.GetDecimalPlaces(5));
        }

        [Fact]
        public void J07_EquatableDouble_ValuesWithinPrecisionAreOneKey()
        {
            var a = new EquatableDouble(1.0);
            // a and b differ by 5e-7, which is within the default precision, so they compare equal
            // and hash alike. They make one HashSet entry and find each other as dictionary keys,
            // while 1.000002 (a difference of 2e-6) orders above a.
            var b = new EquatableDouble(1.0000005);

            Assert.Equal(a, b);
            Assert.Equal(0, a.CompareTo(b));
            Assert.False(a < b);
            // Values within precision are neither less nor greater than each other, so <= holds
            // both ways.
            Assert.True(a <= b && b <= a);
            Assert.True(a < new EquatableDouble(1.000002));
            Assert.Single(new HashSet<EquatableDouble> { a, b });
            Assert.True(new Dictionary<EquatableDouble, int> { { a, 1 } }.ContainsKey(b));
        }

        [Fact]
        public void J07_EquatableDoubleConverter_RoundTripsThroughText()
        {
            var saved = CultureInfo.CurrentCulture;
            // ConvertToString and ConvertFromString without a culture use the current culture, so
            // it is pinned to invariant here.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var converter = TypeDescriptor.GetConverter(typeof(EquatableDouble));

                Assert.Equal("2.5", converter.ConvertToString(new EquatableDouble(2.5)));
                // The second constructor argument fixes the shown decimals, so 2.5 with 2 prints
                // "2.50". A large value prints without grouping or an exponent.
                Assert.Equal("2.50", converter.ConvertToString(new EquatableDouble(2.5, 2)));
                Assert.Equal("12345678", converter.ConvertToString(new EquatableDouble(12345678)));
                Assert.Equal(new EquatableDouble(2.5), converter.ConvertFromString("2.5"));

                // German culture uses a comma for decimals. An explicit invariant culture passed
                // to ConvertTo or ConvertFrom still produces and reads a dot.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("2.5", converter.ConvertTo(null, CultureInfo.InvariantCulture, new EquatableDouble(2.5), typeof(string)));
                Assert.Equal(2.5, ((EquatableDouble)converter.ConvertFrom(null, CultureInfo.InvariantCulture, "2.5")).Value);
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
