/*
 * Supplies the cultures and helpers that turn numbers, dates and file sizes into display strings
 * and parse numbers back. There are three culture sources. DefaultCulture is Russian with a point
 * decimal and space grouping. The application culture in s_provider is read through
 * FormatProvider, which falls back to DefaultCulture until SetAppCulture assigns one.
 * GetFormatProvider builds and caches cultures per name. Number helpers always use
 * DefaultFormatProvider, that is DefaultCulture, whatever the application culture. Date helpers
 * use FormatProvider and so follow SetAppCulture. All of this state lives in static fields and a
 * Dictionary without locking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraneTro.Utils
{
    /// <summary>
    /// The format utils.
    /// </summary>
    public static class FormatUtils
    {
        /// <summary>
        /// Поставщики форматов.
        /// </summary>
        private static readonly Dictionary<string, CultureInfo> s_providers = new Dictionary<string, CultureInfo>();

        /// <summary>
        /// Формат.
        /// </summary>
        private static CultureInfo s_provider;

        /// <summary>
        /// Suffixes to append onto file size number.
        /// </summary>
        private static readonly string[] s_sizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Статический конструктор для класса.
        /// </summary>
        static FormatUtils()
        {
            // Starts from Russian but sets ':' for times, '/' for the date separator placeholder,
            // '.' as the decimal point and a plain space for grouping. So 1234.5 formatted with
            // "N" gives "1 234.50".
            DefaultCulture = new CultureInfo("ru-Ru")
            {
                DateTimeFormat = 
                {
                    TimeSeparator = ":",
                    DateSeparator = "/",
                },
                NumberFormat =
                {
                    NumberDecimalSeparator = ".",
                    NumberGroupSeparator = " ",
                    PercentDecimalSeparator = ".",
                    CurrencyDecimalSeparator = ".",
                }
            };

            // Must run after DefaultCulture exists, since it clones that culture's date format.
            // The English culture therefore keeps Russian date patterns and names, and the clone
            // stays independent of later changes to DefaultCulture.
            DefaultEnCulture = new CultureInfo("en-gb")
            {
                DateTimeFormat = (DateTimeFormatInfo)DefaultCulture.DateTimeFormat.Clone(),
                NumberFormat =
                {
                    NumberDecimalSeparator = ".",
                    NumberGroupSeparator = " ",
                    PercentDecimalSeparator = ".",
                    CurrencyDecimalSeparator = ".",
                }
            };
        }

        /// <summary>
        /// Gets формат.
        /// </summary>
        public static CultureInfo FormatProvider => s_provider ?? (s_provider = DefaultCulture);

        /// <summary>
        /// Gets формат по умолчанию.
        /// </summary>
        public static IFormatProvider DefaultFormatProvider => DefaultCulture;

        /// <summary>
        /// Установить локализацию.
        /// </summary>
        /// <param name="name">
        /// Наименование.
        /// </param>
        public static void SetAppCulture(string name)
        {
            // A case-insensitive "ru-RU" reuses DefaultCulture with its custom separators. Any
            // other name gets a stock CultureInfo with platform separators, and an unknown name
            // throws CultureNotFoundException. A null name throws before anything is assigned.
            s_provider = name.Equals("ru-RU", StringComparison.InvariantCultureIgnoreCase)
                              ? DefaultCulture
                              : new CultureInfo(name);
        }

        /// <summary>
        /// Установить локализацию.
        /// </summary>
        /// <param name="ci">Информация о локализации</param>
        public static void SetAppCulture(CultureInfo ci)
        {
            // Passing null resets to DefaultCulture, because FormatProvider replaces a null field
            // with DefaultCulture on its next read.
            s_provider = ci;
        }

        /// <summary>
        /// Привести наименование локализации к каноническому виду.
        /// </summary>
        /// <param name="name">Имя</param>
        /// <returns>Каноническое имя</returns>
        public static string NormalizeCulture(string name)
        {
            // Any name beginning with "en", e.g. "en-US", maps to "en-150"; every other name,
            // including other languages, maps to "ru-RU".
            return name.StartsWith("en") ? "en-150" : "ru-RU";
        }

        /// <summary>
        /// Привести наименование локализации к каноническому виду.
        /// </summary>
        /// <param name="name">Имя</param>
        /// <returns>Каноническое имя</returns>
        public static string NormalizeLocale(string name)
        {
            // Same test as NormalizeCulture, but returns only the language: "en" for names
            // starting with "en", otherwise "ru".
            return name.StartsWith("en") ? "en" : "ru";
        }

        /// <summary>
        /// Формат по умолчанию.
        /// </summary>
        public static CultureInfo DefaultCulture { get; }

        /// <summary>
        /// Заданный формат для английского текста.
        /// </summary>
        public static CultureInfo DefaultEnCulture { get; }

        /// <summary>
        /// Вернуть формат с заданным именем.
        /// Даже если имя присутствует, то будет сгенерирован формат
        /// с нашими локализациями для разделителей и прочей мелочевки.
        /// </summary>
        /// <param name="providerName">
        /// Имя формата.
        /// </param>
        /// <returns>
        /// Возвращает сгенерированную структуру формата.
        /// </returns>
        public static CultureInfo GetFormatProvider(string providerName)
        {
            CultureInfo provider;
            // Each name is built once. Later calls return the same shared instance, so any change
            // a caller makes to it reaches every other user of that name. A null name makes the
            // dictionary throw ArgumentNullException.
            if (!s_providers.TryGetValue(providerName, out provider))
            {
                // The two names checked here differ from all others only in DateSeparator, which
                // is '.' instead of '/'.
                if (providerName == "RicomTrust" || providerName == "Transaq")
                {
                    // ShortDatePattern holds literal dots, so short dates print the same for every
                    // name. DateSeparator matters only for patterns using the '/' placeholder:
                    // "dd/MM" joins day and month with '.' here and with '/' in the other branch.
                    // The empty PMDesignator, together with the 24-hour "H" patterns, means no
                    // AM/PM text appears.
                    provider = new CultureInfo("ru-Ru")
                        {
                            DateTimeFormat =
                                {
                                    CalendarWeekRule = CalendarWeekRule.FirstDay,
                                    DateSeparator = ".",
                                    FullDateTimePattern = "d MMMM yyyy 'г.' H:mm:ss",
                                    FirstDayOfWeek = DayOfWeek.Monday,
                                    LongDatePattern = "d MMMM yyyy 'г.'",
                                    LongTimePattern = "H:mm:ss",
                                    MonthDayPattern = "MMMM dd", 
                                    PMDesignator = "",
                                    ShortDatePattern = "dd.MM.yyyy",
                                    ShortTimePattern = "H:mm", 
                                    TimeSeparator = ":",
                                    YearMonthPattern = "MMMM yyyy", 
                                },
                            NumberFormat =
                                {
                                    NumberDecimalSeparator = ".",
                                    NumberGroupSeparator = " ",
                                    PercentDecimalSeparator = ".",
                                    CurrencyDecimalSeparator = ".",
                                }
                        };
                }
                else
                {
                    provider = new CultureInfo("ru-Ru")
                        {
                            DateTimeFormat =
                                {
                                    CalendarWeekRule = CalendarWeekRule.FirstDay,
                                    DateSeparator = "/",
                                    FullDateTimePattern = "d MMMM yyyy 'г.' H:mm:ss",
                                    FirstDayOfWeek = DayOfWeek.Monday,
                                    LongDatePattern = "d MMMM yyyy 'г.'",
                                    LongTimePattern = "H:mm:ss",
                                    MonthDayPattern = "MMMM dd",
                                    PMDesignator = "",
                                    ShortDatePattern = "dd.MM.yyyy",
                                    ShortTimePattern = "H:mm",
                                    TimeSeparator = ":",
                                    YearMonthPattern = "MMMM yyyy",
                                },
                            NumberFormat =
                                {
                                    NumberDecimalSeparator = ".",
                                    NumberGroupSeparator = " ",
                                    PercentDecimalSeparator = ".",
                                    CurrencyDecimalSeparator = ".",
                                }
                        };
                }
                s_providers.Add(providerName, provider);
            }
            return provider;
        }

        /// <summary>
        /// The to string.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="format">
        /// The format.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public static string ToString(double? value, string format)
        {
            // Null gives an empty string instead of throwing. A value is formatted with
            // DefaultCulture regardless of SetAppCulture.
            return value.HasValue ? value.Value.ToString(format, DefaultFormatProvider) : string.Empty;
        }

        /// <summary>
        /// The to formatted string.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public static string ToFormattedString(this long? value)
        {
            // The long is widened to double and printed with "N", so 1234567 becomes "1 234
            // 567.00" and null becomes an empty string.
            return ToString(value.HasValue ? (double?)value.Value : null, "N");
        }

        public static string ToNonZeroFormattedString(this long? value, string format)
        {
            string result = string.Empty;

            // Null and zero both print as an empty string; negative values are still formatted.
            if (value.HasValue && value.Value != 0)
            {
                result = value.Value.ToString(format, DefaultFormatProvider);
            }

            return result;
        }

        public static string ToNonZeroFormattedString(this double? value, string format)
        {
            string result = string.Empty;

            // Zero is judged by DoubleUtil.IsZero rather than ==, so any value it treats as zero
            // also prints empty.
            if (value.HasValue && !DoubleUtil.IsZero(value.Value))
            {
                result = value.Value.ToString(format, DefaultFormatProvider);
            }

            return result;
        }

        public static string ToNonZeroFormattedString(this double? value)
        {
            string result = string.Empty;

            if (value.HasValue && !DoubleUtil.IsZero(value.Value))
            {
                // Without a format string the general format is used, e.g. 0.25 prints "0.25" with
                // DefaultCulture's decimal point.
                result = value.Value.ToString(DefaultFormatProvider);
            }

            return result;
        }

        public static string ToPositiveFormattedString(this long? value, string format)
        {
            string result = string.Empty;

            // Null, zero and negative values all print as an empty string.
            if (value.HasValue && value.Value > 0)
            {
                result = value.Value.ToString(format, DefaultFormatProvider);
            }

            return result;
        }

        public static string ToPositiveFormattedString(this double? value, string format)
        {
            string result = string.Empty;

            // NaN also prints empty, because every comparison with NaN, including > 0, is false.
            if (value.HasValue && value.Value > 0)
            {
                result = value.Value.ToString(format, DefaultFormatProvider);
            }

            return result;
        }
        
        /// <summary>
        /// The to formatted string.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="format">
        /// The format.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public static string ToFormattedString(this long? value, string format)
        {
            // Unlike the single-argument overload, this formats the long directly, so the format
            // string applies to the integer.
            return value.HasValue ? value.Value.ToString(format, DefaultFormatProvider) : string.Empty;
        }

        /// <summary>
        /// The to string.
        /// </summary>
        /// <param name="date">
        /// The date.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public static string ToString(DateTime date)
        {
            // "T" is the long time pattern of the application culture, so the output follows
            // SetAppCulture, not DefaultFormatProvider.
            return (date.ToString("T", FormatProvider));
        }

        /// <summary>
        /// The to string.
        /// </summary>
        /// <param name="date">
        /// The date.
        /// </param>
        /// <param name="format">
        /// The format.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public static string ToString(DateTime date, string format)
        {
            return (date.ToString(format, FormatProvider));
        }

        /// <summary>
        /// The convert day of week to string.
        /// </summary>
        /// <param name="dt">
        /// The dt.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public static string ConvertDayOfWeekToString(DateTime dt)
        {
            // "dddd" gives the full weekday name in the application culture's language, e.g. the
            // Russian name under DefaultCulture.
            return dt.ToString("dddd", FormatProvider);
        }

        /// <summary>
        /// The get day of week index.
        /// </summary>
        /// <param name="dayOfWeek">
        /// The day of week.
        /// </param>
        /// <returns>
        /// The System.Int32.
        /// </returns>
        public static int GetDayOfWeekIndex(this DayOfWeek dayOfWeek)
        {
            // Maps to a Monday-first index from 0 to 6, unlike the enum's own values where Sunday
            // is 0; Sunday becomes 6 here.
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    {
                        return 0;
                    }
                case DayOfWeek.Tuesday:
                    {
                        return 1;
                    }
                case DayOfWeek.Wednesday:
                    {
                        return 2;
                    }
                case DayOfWeek.Thursday:
                    {
                        return 3;
                    }
                case DayOfWeek.Friday:
                    {
                        return 4;
                    }
                case DayOfWeek.Saturday:
                    {
                        return 5;
                    }
                case DayOfWeek.Sunday:
                    {
                        return 6;
                    }
                // Only values outside the enum's defined range reach this case; they map to 0, the
                // same as Monday.
                default:
                    {
                        return 0;
                    }
            }
        }

        /// <summary>
        /// The exists non english char.
        /// </summary>
        /// <param name="str">
        /// The str.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public static bool ExistsNonEglishChar(string str)
        {
            // A character counts as English when its code is at most 255, so Latin-1 letters such
            // as 'é' pass while any Cyrillic letter makes the result true. An empty string returns
            // false and null throws.
            return (str.ToCharArray().Any(ch => ch > byte.MaxValue));
        }

        /// <summary>
        /// The start of day.
        /// </summary>
        /// <param name="date">
        /// The date.
        /// </param>
        /// <returns>
        /// The System.DateTime.
        /// </returns>
        public static DateTime StartOfDay(this DateTime date)
        {
            // Keeps the date and drops the time. The result's Kind is Unspecified whatever the
            // input's Kind was.
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0);
        }

        /// <summary>
        /// The only time.
        /// </summary>
        /// <param name="date">
        /// The date.
        /// </param>
        /// <returns>
        /// The System.DateTime.
        /// </returns>
        public static DateTime OnlyTime(this DateTime date)
        {
            // Moves the time of day onto today's local date, so any input at 14:30 becomes 14:30
            // today; the input's date and Kind are discarded.
            return StartOfDay(DateTime.Now).Add(date.TimeOfDay);
        }

        /// <summary>
        /// The double try parse.
        /// </summary>
        /// <param name="s">
        /// The s.
        /// </param>
        /// <param name="result">
        /// The result.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public static bool DoubleTryParse(string s, out double result)
        {
            // Parses with DefaultCulture whatever the application culture, so '.' is the decimal
            // point and a space may group thousands. Surrounding spaces, a sign and an exponent
            // are accepted. On failure result is 0 and false is returned.
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                                   DefaultCulture, out result);
        }

        /// <summary>
        /// Return size of a file represented in readable form.
        /// </summary>
        /// <param name="value">Size of a file in bytes.</param>
        /// <returns>String represents input size.</returns>
        public static string SizeFormat(ulong value)
        {
            // mega/giga etc.
            int i = 0;
            decimal dValue = value;
            // Divides while the next quotient would round to at least 1. Math.Round on decimal
            // rounds halves to even, so 512 gives 0.5, rounds to 0 and stays in bytes. 513 gives
            // 0.501, rounds to 1 and becomes 0.5 with KB, and 1536 becomes 1.5 with KB.
            while (Math.Round(dValue / 1024) >= 1)
            {
                dValue /= 1024;
                // i indexes s_sizeSuffixes. ulong.MaxValue is about 16 EB, so i stops at 6 and
                // never passes the end of the array.
                i++;
            }
            // string.Format here has no provider, so the decimal separator follows the current
            // thread culture, not DefaultCulture. Number and suffix are joined without a space,
            // e.g. "0.0bytes" for zero.
            return string.Format("{0:n1}{1}", dValue, s_sizeSuffixes[i]);
        }
    }
}
