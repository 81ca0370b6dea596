/*
 * A trade or order identifier held either as a long or as a string. The type tag decides which
 * field counts: Long keeps the number with a null string, and String keeps the text with number 0.
 * Equality, hashing and ordering all follow the tag. Implicit conversions let plain longs and
 * strings be used where a TradeNumber is expected.
 */
using System;

namespace BraneTro.DataSource
{
    [Serializable]
    public struct TradeNumber : IComparable<TradeNumber>
    {
        /// <summary>
        /// Default is Long 0, which IsEmpty treats as empty. default(TradeNumber) has the same
        /// fields, so the two compare equal.
        /// </summary>
        public static readonly TradeNumber Default = new TradeNumber(0);

        public enum TradeNumberType
        {
            /// <summary>
            /// long
            /// </summary>
            Long, // IB: PermIDnumber, QPDotnet: наконец-то один number установят
            /// <summary>
            /// string
            /// </summary>
            String, // Sesame: DealNumber (NTOrderNoDeal или TradeNoExch либо после запуска программы или при нажатии переподключения), FINAM: paperid
            Number = Long
        }

        /// <summary>
        /// Only one of m_number and m_value is meaningful, chosen by m_type; the other holds 0 or
        /// null.
        /// </summary>
        private readonly TradeNumberType m_type;
        private readonly long m_number;
        private readonly string m_value;

        public TradeNumber(long number)
        {
            m_type = TradeNumberType.Long;
            m_number = number;
            m_value = null;
        }

        /// <summary>
        /// With tryParse set, numeric text becomes a Long, so "123" gives number 123. Otherwise, or
        /// when parsing fails, the text is kept as a String.
        /// </summary>
        public TradeNumber(string value, bool tryParse)
        {
            if (tryParse && long.TryParse(value, out m_number))
            {
                m_type = TradeNumberType.Long;
                m_value = null;
            }
            else
            {
                m_type = TradeNumberType.String;
                m_number = 0;
                m_value = value;
            }
        }

        public TradeNumberType Type { get { return m_type; } }

        public long Number { get { return m_number; } }

        public string String { get { return m_value; } }

        /// <summary>
        /// For String numbers this is the absolute value of the string's hash code (0 for null
        /// text). It depends on the runtime's string hashing and is not unique.
        /// </summary>
        public long LongValue { get { return m_type == TradeNumberType.Long ? m_number : Math.Abs(m_value?.GetHashCode() ?? 0); } }

        public string Value { get { return m_type == TradeNumberType.Long ? m_number.ToString() : m_value; } }

        /// <summary>
        /// Both Long 0 and a String with empty or null text count as empty.
        /// </summary>
        public bool IsEmpty { get { return (m_number == 0) && string.IsNullOrEmpty(m_value); } }

        /// <summary>
        /// Long numbers compare numerically and Strings compare ordinally. Any Long sorts after any
        /// String, so 5 compared with "A" gives 1.
        /// </summary>
        public int CompareTo(TradeNumber other)
        {
            if (this == other) { return 0; }
            return this >= other ? 1 : -1;
        }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// The hash follows the active field, so it agrees with operator ==; null text hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return m_type == TradeNumberType.Long ? m_number.GetHashCode() : m_value?.GetHashCode() ?? 0;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TradeNumber)) { return false; }
            return this == (TradeNumber)obj;
        }

        public static explicit operator long (TradeNumber num)
        {
            return num.LongValue;
        }

        public static explicit operator string(TradeNumber num)
        {
            return num.Value;
        }

        /// <summary>
        /// A long always becomes a Long number.
        /// </summary>
        public static implicit operator TradeNumber(long num)
        {
            return new TradeNumber(num);
        }

        /// <summary>
        /// The implicit string conversion never parses, so "123" becomes a String number that is
        /// not equal to the long 123.
        /// </summary>
        public static implicit operator TradeNumber(string v)
        {
            return new TradeNumber(v, false);
        }

        /// <summary>
        /// Compares the tag and both fields, so Long 5 and String "5" are never equal.
        /// </summary>
        public static bool operator ==(TradeNumber num1, TradeNumber num2)
        {
            return num1.m_type == num2.m_type && num1.m_number == num2.m_number && num1.m_value == num2.m_value;
        }

        public static bool operator !=(TradeNumber num1, TradeNumber num2)
        {
            return !(num1 == num2);
        }

        public static bool operator >=(TradeNumber num1, TradeNumber num2)
        {
            if (num1.Type == TradeNumberType.Long)
            {
                if (num2.Type == TradeNumberType.Long) { return num1.Number >= num2.Number; }
                // num1 (long) считаем всегда больше чем num2 (string)
                return true;
            }

            // A String is never >= a Long, matching the rule stated above.
            if (num2.Type == TradeNumberType.Long) { return false; }
            return string.Compare(num1.Value, num2.Value, StringComparison.Ordinal) >= 0;
        }

        public static bool operator <=(TradeNumber num1, TradeNumber num2)
        {
            if (num1.Type == TradeNumberType.Long)
            {
                if (num2.Type == TradeNumberType.Long) { return num1.Number <= num2.Number; }
                // num1 (long) считаем всегда больше чем num2 (string)
                return false;
            }

            if (num2.Type == TradeNumberType.Long) { return true; }
            return string.Compare(num1.Value, num2.Value, StringComparison.Ordinal) <= 0;
        }
    }
}
