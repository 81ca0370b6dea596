/*
 * Tolerance-based comparisons for doubles, plus helpers that pick .NET numeric format strings,
 * round values and parse text in the invariant culture. AreClose scales its tolerance with the
 * size of both operands, while the overloads that take an epsilon go through NearlyEqual, which
 * tests a fixed absolute difference; LessThan, GreaterThan, IsPositive and the nullable variants
 * all reduce to these two. The format helpers choose between a digit count, a zero-decimal format
 * and scientific notation by order of magnitude, with at most eight decimals.
 */
using System;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using System.Globalization;

namespace BraneTro.Utils
{
  /// <summary>
  /// This is a general-purpose class that encapsulates a bunch of tolerance-related
  /// algorithms.
  /// </summary>
  public static class DoubleUtil
  {
    /// <summary>
    /// Epsilon used for double type numbers.
    /// </summary>
    internal const double DBL_EPSILON = 2.220446049250313e-16;

    /// <summary>
    /// Smallest positive normalized float value.
    /// </summary>
    internal const float FLT_MIN = 1.1754944e-38f;

    /// <summary>
    /// AreClose - Returns whether the values are "close", which is
    /// to say within positive/negative epsilon of each other.
    /// </summary>
    /// <param name="value1">double - first value.</param>
    /// <param name="value2">double - second value.</param>
    /// <returns>bool - the result of the AreClose comparison.</returns>
    public static bool AreClose(double value1, double value2)
    {
      // AreClose(PositiveInfinity, PositiveInfinity) == true
      // AreClose(NegativeInfinity, NegativeInfinity) == true
      // AreClose(NaN, anything) == false
      // AreClose(anything, NaN) == false
      if (value1 == value2)
        return (true);


      // Tolerance grows with the operands: for 1.0 and 1.0000000000000004, epsilon is (1 + 1 + 10)
      // × 2.22e-16 ≈ 2.66e-15 and delta ≈ -4.4e-16, so they are close; the +10 still allows about
      // 2.2e-15 when comparing with 0. NaN fails both comparisons, and infinity against a finite
      // value gives infinite epsilon and delta, which also fails.
      double epsilon = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * DBL_EPSILON;
      double delta = value1 - value2;

      return ((-epsilon < delta) && (epsilon > delta));
    }


    /// <summary>
    /// AreClose - Returns whether the values are "close", which is
    /// to say within positive/negative epsilon of each other.
    /// </summary>
    /// <returns>bool - the result of the AreClose comparison.</returns>
    public static bool AreClose(double? value1, double? value2)
    {
      // Two nulls count as close; one null never does.
      if (!value1.HasValue && !value2.HasValue)
        return true;

      if (!value1.HasValue || !value2.HasValue)
        return false;

      return AreClose(value1.Value, value2.Value);
    }

    /// <summary>
    /// Compares two doubles by specified epsilon.
    /// </summary>
    /// <param name="a">First value to be compared.</param>
    /// <param name="b">Second value to be compared.</param>
    /// <param name="epsilon">Epsilon value.</param>
    /// <returns>True if a is equalt to b within specified epsilon, false otherwise.</returns>
    public static bool NearlyEqual(double a, double b, double epsilon)
    {
      double diff;

      if (a == b)
      {
        return true;
      }

      // Absolute difference, independent of size; an infinity against itself is caught by the
      // equality test above, and NaN gives false.
      diff = Math.Abs(a - b);

      return diff < epsilon;
    }


    /// <summary>
    /// AreClose - Returns whether the values are "close", which is
    /// to say within positive/negative epsilon of each other.
    /// </summary>
    /// <param name="value1">double - first value.</param>
    /// <param name="value2">double - second value.</param>
    /// <returns>bool - the result of the AreClose comparison.</returns>
    public static bool AreDiff(double value1, double value2)
    {
      return !AreClose(value1, value2);
    }

    /// <summary>
    /// Null and zero count as the same: (null, 0) and (0, null) return false, while (null, 5) falls
    /// through to AreDiff and returns true.
    /// </summary>
    public static bool AreDiffCheckZero(double? value1, double? value2)
    {
      if (!value1.HasValue && value2 == 0) return false;
      if (!value2.HasValue && value1 == 0) return false;

      return AreDiff(value1, value2);
    }

    /// <summary>
    /// AreClose - Returns whether the values are "close", which is
    /// to say within positive/negative epsilon of each other.
    /// </summary>
    /// <returns>bool - the result of the AreClose comparison.</returns>
    public static bool AreDiff(double? value1, double? value2)
    {
      if (!value1.HasValue && !value2.HasValue)
        return false;

      if (!value1.HasValue || !value2.HasValue)
        return true;

      return !AreClose(value1.Value, value2.Value);
    }

    /// <summary>
    /// LessThan - Returns whether or not the first double is less than the second double.
    /// That is, whether or not the first is strictly less than *and* not within epsilon of
    /// the other number.
    /// </summary>
    /// <returns>bool - the result of the LessThan comparison.</returns>
    public static bool LessThan(double value1, double value2)
    {
      // Both tests are needed: a value below the other by less than the AreClose tolerance is not
      // counted as less.
      return (value1 < value2) && !AreClose(value1, value2);
    }

    /// <summary>
    /// Checks if value1 is less than value two with specified epsilon
    /// </summary>
    /// <param name="value1">First value</param>
    /// <param name="value2">Second value</param>
    /// <param name="epsilon">Epsilon</param>
    /// <returns>True if value1 is less than value two with specified epsilon, false otherwise.</returns>
    public static bool LessThan(double value1, double value2, double epsilon)
    {
      return (value1 < value2) && !NearlyEqual(value1, value2, epsilon);
    }

    /// <summary>
    /// GreaterThan - Returns whether or not the first double is greater than the second double.
    /// That is, whether or not the first is strictly greater than *and* not within epsilon of
    /// the other number.
    /// </summary>
    /// <returns>bool - the result of the GreaterThan comparison.</returns>
    public static bool GreaterThan(double value1, double value2)
    {
      return (value1 > value2) && !AreClose(value1, value2);
    }

    /// <summary>
    /// Checks if value1 is grater than value two with specified epsilon
    /// </summary>
    /// <param name="value1">First value</param>
    /// <param name="value2">Second value</param>
    /// <param name="epsilon">Epsilon</param>
    /// <returns>True if value1 is greater than value two with specified epsilon, false otherwise.</returns>
    public static bool GreaterThan(double value1, double value2, double epsilon)
    {
      return (value1 > value2) && !NearlyEqual(value1, value2, epsilon);
    }

    /// <summary>
    /// LessThanOrClose - Returns whether or not the first double is less than or close to
    /// the second double.  That is, whether or not the first is strictly less than or within
    /// epsilon of the other number.
    /// </summary>
    /// <returns>bool - the result of the LessThanOrClose comparison.</returns>
    public static bool LessThanOrClose(double value1, double value2)
    {
      // The size-scaled AreClose, as in GreaterThanOrClose(double, double).
      return (value1 < value2) || AreClose(value1, value2);
    }

    /// <summary>
    /// Checks if value1 is less than or close to value2 with the specified epsilon
    /// </summary>
    /// <param name="value1">First value.</param>
    /// <param name="value2">Second value.</param>
    /// <param name="epsilon">Epsilon</param>
    /// <returns>True if value1 is less than or close to value2 with the specified epsilon, false otherwise.</returns>
    public static bool LessThanOrClose(double value1, double value2, double epsilon)
    {
      return (value1 < value2) || NearlyEqual(value1, value2, epsilon);
    }

    /// <summary>
    /// GreaterThanOrClose - Returns whether or not the first double is greater than or close to
    /// the second double.  That is, whether or not the first is strictly greater than or within
    /// epsilon of the other number.
    /// </summary>
    /// <returns>bool - the result of the GreaterThanOrClose comparison.</returns>
    public static bool GreaterThanOrClose(double value1, double value2)
    {
      return (value1 > value2) || AreClose(value1, value2);
    }

    /// <summary>
    /// Checks if value1 is greater than or close to value2 with the specified epsilon
    /// </summary>
    /// <param name="value1">First value.</param>
    /// <param name="value2">Second value.</param>
    /// <param name="epsilon">Epsilon</param>
    /// <returns>True if value1 is greater than or close to value2 with the specified epsilon, false otherwise.</returns>
    public static bool GreaterThanOrClose(double value1, double value2, double epsilon)
    {
      return value1 > value2 || NearlyEqual(value1, value2, epsilon);
    }

    /// <summary>
    /// IsZero - Returns whether or not the double is "close" to 0.  Same as AreClose(0, value)
    /// </summary>
    /// <param name="value"> The double to compare to 0. </param>
    /// <returns>bool - the result of the IsZero comparison.</returns>
    public static bool IsZero(double value)
    {
      return IsZero(value, DBL_EPSILON);
    }


    /// <summary>
    /// IsZero - Returns whether or not the double is "close" to 0.  Same as AreClose(0, value)
    /// </summary>
    /// <param name="value"> The double to compare to 0. </param>
    /// <returns>bool - the result of the IsZero comparison.</returns>
    public static bool IsZero(double value, double epsilon)
    {
      // The threshold is ten times epsilon: with the default DBL_EPSILON a value counts as zero
      // when its magnitude is below about 2.22e-15.
      return Math.Abs(value) < epsilon * 10;
    }

    public static bool IsZero(double? value)
    {
      // Null counts as zero here, unlike the nullable AreClose, where null is close only to null.
      return value == null || Math.Abs(value.Value) < 10 * DBL_EPSILON;
    }

    /// <summary>
    /// IsOne - Returns whether or not the double is "close" to 1.  Same as AreClose(1, value)
    /// </summary>
    /// <param name="value"> The double to compare to 1. </param>
    /// <returns>bool - the result of the AreClose comparison.</returns>
    public static bool IsOne(double value)
    {
      // Same 10 × DBL_EPSILON band as IsZero, applied to value − 1.
      return Math.Abs(value - 1.0) < 10 * DBL_EPSILON;
    }

    /// <summary>
    /// Округление до шага
    /// </summary>
    /// <returns>Округленное значение</returns>
    /// <param name="value">Исходное значение</param>
    /// <param name="step">Шаг</param>
    public static double RoundToStep(double value, double step)
    {
      // Example: 1.237 with step 0.05 gives Math.Round(24.74) = 25, times 0.05, about 1.25.
      // Math.Round uses banker's rounding, so an exact .5 quotient goes to the even multiple; a
      // zero step yields NaN.
      return Math.Round(value / step) * step;
    }

    /// <summary>
    /// Places a double and a 64-bit integer at the same offset so the IEEE-754 bit pattern can be
    /// read without conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct NanUnion
    {
      [FieldOffset(0)]
      internal double DoubleValue;

      [FieldOffset(0)]
      internal UInt64 UintValue;
    }

    // IEEE-754
    /// <summary>
    /// IsNaN - is the value a NaN
    /// </summary>
    /// <param name="value">
    /// The <see cref="Double"/> value to check.
    /// </param>
    /// <returns>
    /// Returns true if the provided value is NaN.
    /// </returns>
    public static bool IsNaN(double value)
    {
      NanUnion t;
      t = new NanUnion();
      t.DoubleValue = value;

      // The first mask keeps the sign and the 11 exponent bits; a NaN has an all-ones exponent
      // with either sign and a non-zero mantissa, while an all-ones exponent with a zero mantissa
      // is an infinity.
      ulong exp = t.UintValue & 0xfff0000000000000;
      ulong man = t.UintValue & 0x000fffffffffffff;

      bool isNaN = (exp == 0x7ff0000000000000 ||
                   exp == 0xfff0000000000000) && man != 0;

      return isNaN;
    }

    /// <summary>
    /// Возвращает true, если число - положительное, а NaN возвращает false
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public static bool IsPositive(double x)
    {
      // NaN and both infinities are rejected first, so +infinity does not count as positive.
      if (DoubleUtil.IsNaN(x) || double.IsInfinity(x))
      {
        return false;
      }

      // A positive value inside the IsZero band, such as 1e-16, does not count as positive.
      if (x > 0 && !DoubleUtil.IsZero(x))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Формат значения, с учетом 8 знаков
    /// </summary>
    /// <param name="value">Число</param>
    /// <returns>Строка формата</returns>
    public static string GetPercentFormat(double value)
    {
      if (value == 0)
        return "P0";
      // Works on the value times 100, as the P format shows it: 0.0123 becomes 1.23, log10 ≈ 0.09
      // floors to 0, so 5 − 0 gives P5; below 0.001 the result is P8, and from 100000 up it is P0.
      var absValue = Math.Abs(100 * value);
      if (absValue < .001)
        return "P8";
      if (absValue >= 100000)
        return "P0";
      return GetFormat(absValue, "P");
    }

    /// <summary>
    /// Формат значения, с учетом 8 знаков
    /// </summary>
    /// <param name="value">Число</param>
    /// <returns>Строка формата</returns>
    public static string GetFormat(double value)
    {
      return GetFormat(value, "N0", "N");
    }

    /// <summary>
    /// Формат значения, с учетом 8 знаков
    /// </summary>
    /// <param name="value">Число</param>
    /// <returns>Строка формата</returns>
    public static string GetExcelFormat(double value)
    {
      return GetFormat(value, "F0", "F");
    }

    /// <summary>
    /// Zero gives the zero-decimal format, magnitudes below 0.001 or at least 1e15 give E5, 100000
    /// and up give the zero-decimal format, and the rest get a decimal count from their order of
    /// magnitude; GetFormat uses N formats and GetExcelFormat F formats.
    /// </summary>
    private static string GetFormat(double value, String zeroFormat, String formatPrefix)
    {
      if (value == 0)
        return zeroFormat;
      var absValue = Math.Abs(value);
      if (absValue < .001 || absValue >= 1E+15)
        return "E5";
      if (absValue >= 100000)
        return zeroFormat;
      return GetFormat(absValue, formatPrefix);
    }

    private static string GetFormat(double absValue, String formatPrefix)
    {
      var log10 = Math.Log10(absValue);
      // Decimals are 5 minus the floor of log10, clamped to 0..8: 0.0042 has floor −3 and gets 8,
      // 42.5 has floor 1 and gets 4, 12345 has floor 4 and gets 1.
      double digitCount = 5 - Math.Floor(log10);
      digitCount = Math.Max(0, Math.Min(8, digitCount));
      return formatPrefix + ((int)digitCount);
    }

    /// <summary>
    /// Округление до n-значащих цифр
    /// </summary>
    /// <param name="d">Число</param>
    /// <param name="digits">Число цифр</param>
    /// <returns></returns>
    public static double RoundToSignificantDigits(double d, int digits)
    {
      if (d == 0)
        return d;

      // scale is the power of ten just above the leading digit, so d / scale has magnitude in
      // [0.1, 1) and Math.Round keeps digits decimals: 12345 with 2 digits gives scale 100000,
      // 0.12345 rounds to 0.12, result 12000. A negative digits makes Math.Round throw.
      double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
      return scale * Math.Round(d / scale, digits);
    }

    /// <summary>
    /// Количество знаков после запятой
    /// </summary>
    /// <param name="tick">Число</param>
    /// <returns></returns>
    public static int GetDecimalPlaces(double tick)
    {
      // The custom format prints up to fifteen significant decimals without trailing zeros (F20
      // would print the exact binary digits, 20 for 0.01): 0.25 gives 2, and whole numbers, NaN
      // and infinities print without a point and give 0.
      var s = Math.Abs(tick).ToString("0.###############", CultureInfo.InvariantCulture);
      int i = s.IndexOf('.');
      if (i < 0)
        return 0;
      int j = s.Length - 1;
      while (s[j] == '0')
        j--;
      return j - i;
    }

    /// <summary>
    /// Конвертация строки в double независимо от локали
    /// </summary>
    /// <param name="value">Строка-значение</param>
    public static double ParseInvariant(string value)
    {
      // Allows surrounding white space, a leading sign, a '.' decimal point and an exponent, but
      // no thousands separators; throws on null or text that is not a number.
      return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    //////////////////////////////////////////////////////////////////////
    #region To double converter extensions

    public static double ToDouble(this string value)
    {
      // Same parsing as ParseInvariant, called as an extension on a string.
      return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    #endregion To double converter extensions
  }
}
