/*
 * Double wrapper whose equality and ordering allow a fixed absolute tolerance of 1e-6: Equals,
 * CompareTo and the four comparison operators all go through DoubleUtil's NearlyEqual, LessThan,
 * GreaterThan and OrClose methods with that precision. An optional decimal count fixes the N
 * format used by ToString, and EquatableDoubleConverter converts the type to and from strings
 * through TypeConverter. The value is stored both in m_value and in the Value property, and every
 * operation here reads m_value.
 */
namespace BraneTro.Utils
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Diagnostics.Contracts;
  using System.ComponentModel;
  using System.Globalization;

  /// <summary>
  /// Double with equals operator that compares two doubles with the specified epsilon
  /// when both doubles are finite and signs are equals, otherwise it uses <see cref="double.Equals"/>.
  /// </summary>
  [TypeConverter(typeof(EquatableDoubleConverter))]
  public struct EquatableDouble : IEquatable<EquatableDouble>, IComparable<EquatableDouble>, IComparable, IFormattable
  {
    /// <summary>
    /// Precision for equals.
    /// </summary>
    private const double Precision = 0.000001;

    /// <summary>
    /// Значение
    /// </summary>
    private readonly double m_value;

    /// <summary>
    /// Значение
    /// </summary>
    public double Value { get; }


    /// <summary>
    /// Формат; the converter reads it too.
    /// </summary>
    internal readonly string m_format;

    /// <summary>
    /// Initializes a new instance of <see cref="EquatableDouble"/> struct.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="numberDecimalDigits">Количество знаков после запятой.</param>
    public EquatableDouble(double value, int numberDecimalDigits)
      : this(value)
    {
      // Example: 2 gives "N2", so ToString prints two decimals with group separators in the
      // current culture.
      m_format = string.Format("N{0}", numberDecimalDigits);
    }

    /// <summary>
    /// Initializes a new instance of <see cref="EquatableDouble"/> struct.
    /// </summary>
    /// <param name="value">Value.</param>
    public EquatableDouble(double value)
      : this()
    {
      m_format = null;
      // Field and auto-property get the same value; Value is only for callers, while the
      // operators, Equals and ToString read m_value.
      Value = m_value = value;
    }


    /// <summary>
    /// Explicitly converts <see cref="System.Double"/> to <see cref="EquatableDouble"/>.
    /// </summary>
    /// <param name="value">Source to convert.</param>
    /// <returns>Instance of <see cref="EquatableDouble"/>.</returns>
    public static explicit operator EquatableDouble(double value)
    {
      return new EquatableDouble(value);
    }

    /// <summary>
    /// Explicitly converts <see cref="EquatableDouble"/> to double.
    /// </summary>
    /// <param name="value">Source to convert.</param>
    /// <returns>Double from <see cref="EquatableDouble"/>.</returns>
    public static explicit operator double (EquatableDouble value)
    {
      return value.m_value;
    }

    /// <summary>
    /// Regardless of the precision. Operator "less".
    /// </summary>
    /// <param name="value1">First value to compare.</param>
    /// <param name="value2">Second value to compare.</param>
    /// <returns>True if first value is less than second, false otherwise.</returns>
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Automatically called.")]
    public static bool operator <(EquatableDouble value1, EquatableDouble value2)
    {
      // Less only when the gap is at least 1e-6: 1.0 < 1.0000005 is false, 1.0 < 1.000002 is true.
      return DoubleUtil.LessThan(value1.m_value, value2.m_value, Precision);
    }

    /// <summary>
    /// Regardless of the precision. Operator "greater".
    /// </summary>
    /// <param name="value1">First value to compare.</param>
    /// <param name="value2">Second value to compare.</param>
    /// <returns>True if first value is greater than second, false otherwise.</returns>
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Automatically called.")]
    public static bool operator >(EquatableDouble value1, EquatableDouble value2)
    {
      return DoubleUtil.GreaterThan(value1.m_value, value2.m_value, Precision);
    }


    /// <summary>
    /// Regardless of the precision. Operator "less or equal".
    /// </summary>
    /// <param name="value1">First value to compare.</param>
    /// <param name="value2">Second value to compare.</param>
    /// <returns>True if first value is less than or equal to second, false otherwise.</returns>
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Automatically called.")]
    public static bool operator <=(EquatableDouble value1, EquatableDouble value2)
    {
      // True when less or within 1e-6, so 1.0000005 <= 1.0 is true.
      return DoubleUtil.LessThanOrClose(value1.m_value, value2.m_value, Precision);
    }

    /// <summary>
    /// Regardless of the precision. Operator "greater or equal".
    /// </summary>
    /// <param name="value1">First value to compare.</param>
    /// <param name="value2">Second value to compare.</param>
    /// <returns>True if first value is greater than or equal to second, false otherwise.</returns>
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Automatically called.")]
    public static bool operator >=(EquatableDouble value1, EquatableDouble value2)
    {
      return DoubleUtil.GreaterThanOrClose(value1.m_value, value2.m_value, Precision);
    }

    /// <summary>
    /// Checks if this instance equals to other instance.
    /// </summary>
    /// <param name="other">Other instance to be compared.</param>
    /// <returns>True if this instance equals to others.</returns>
    public int CompareTo(EquatableDouble other)
    {
      // Values within 1e-6 compare as 0, matching Equals; otherwise plain double ordering decides,
      // which puts NaN below every number.
      if (DoubleUtil.NearlyEqual(m_value, other.m_value, Precision))
        return 0;
      return m_value.CompareTo(other.m_value);
    }


    /// <summary>
    /// Checks if this instance equals to other instance.
    /// </summary>
    /// <param name="other">Other instance to be compared.</param>
    /// <returns>True if this instance equals to others.</returns>
    /// <exception cref="InvalidCastException"><paramref name="other"/> is not <see cref="EquatableDouble"/>.</exception>
    public int CompareTo(object other)
    {
      // Unboxes the argument, so null throws NullReferenceException and any other type throws
      // InvalidCastException.
      return CompareTo((EquatableDouble)other);
    }

    /// <summary>
    /// Checks if this instance equals to other instance.
    /// </summary>
    /// <param name="other">Other instance to be compared.</param>
    /// <returns>True if this instance equals to others.</returns>
    public bool Equals(EquatableDouble other)
    {
      // The tolerance is not transitive: 0 and 6e-7 are equal, 6e-7 and 1.2e-6 are equal, but 0
      // and 1.2e-6 are not.
      return DoubleUtil.NearlyEqual(m_value, other.m_value, Precision);
    }

    /// <summary>
    /// Checks if this instance equals to other object.
    /// </summary>
    /// <param name="other">Other object to be compared.</param>
    /// <returns>True if this instance equals to others.</returns>
    public override bool Equals(object other)
    {
      return other is EquatableDouble && Equals((EquatableDouble)other);
    }

    /// <summary>
    /// Gets hash code of this instance.
    /// </summary>
    /// <returns>Has code.</returns>
    public override int GetHashCode()
    {
      // Equal values may differ by up to 1e-6 and that equality is not transitive, so only one
      // hash for every value keeps equal values in the same bucket.
      return 0;
    }


    /// <summary>
    /// Returns a String that represents the current EquatableDouble.
    /// </summary>
    /// <returns>A String that represents the current EquatableDouble.</returns>
    public override string ToString()
    {
      // The N format wins if one was given, then G5 for values above 10,000,000, else G, all in
      // the current culture; the G5 test uses the signed value, so -2e7 prints with G.
      return m_value.ToString(!String.IsNullOrEmpty(m_format) ? m_format : m_value > 10000000 ? "G5" : "G");
    }

    /// <summary>
    /// Converts the numeric value of this instance to its equivalent string representation using the specified format and culture-specific format information.
    /// </summary>
    /// <param name="format">A format string.</param>
    /// <param name="formatProvider">An object that supplies culture-specific formatting information.</param>
    /// <returns></returns>
    public string ToString(String format, IFormatProvider formatProvider)
    {
      // Ignores the stored format and formats the raw value with the arguments given.
      return m_value.ToString(format, formatProvider);
    }

    /// <summary>
    /// Zero.
    /// </summary>
    public static EquatableDouble Zero = new EquatableDouble(0.0d);
  }

  /// <summary>
  /// String conversion for EquatableDouble, picked up through the TypeConverter attribute on the
  /// struct.
  /// </summary>
  public class EquatableDoubleConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      if (sourceType == typeof(string))
      {
        return true;
      }
      return base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      var text = value as string;
      if (text != null)
      {
        return new EquatableDouble(Convert.ToDouble(text, culture));
      }
      return base.ConvertFrom(context, culture, value);
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      if (destinationType == typeof(string))
      {
        return true;
      }
      return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      if (destinationType == typeof(string))
      {
        // The stored format if one was given, else the round-trip form, in the given culture as
        // ConvertFrom reads it; the struct's G5 above ten million would read 12345678 back as
        // 12346000.
        var d = (EquatableDouble)value;
        return d.ToString(d.m_format ?? "R", culture);
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
