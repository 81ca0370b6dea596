/*
 * Holds a struct value together with an on/off flag, and raises property-change notifications
 * through the base class's OnPropertyChanged whenever either is assigned. A bound view can
 * therefore show the value only while it is enabled. VisibleValue is computed on read, which is
 * why both setters also announce it. Instances convert to and from the ImmutableToggleValue
 * counterparts, Update copies another instance into this one in place, and Clone makes a new one.
 * The two-parameter variant does the same with a second value and its own VisibleValue2.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BraneTro.Utils
{
    /// <summary>
    /// ToggleValue that contains additional IsEnabled variable
    /// </summary>
    [DataContract(Name = "ToggleValue")]
    [XmlRoot(ElementName = "ToggleValue")]
    public sealed class ToggleValue<T> : NotifyPropertyChanged
        where T : struct
    {
        private T m_value;
        private bool m_isEnabled;

        #region ctor

        /// <summary>
        /// The parameterless instance is disabled and holds default(T), such as 0 for int, so
        /// VisibleValue starts as an empty string.
        /// </summary>
        public ToggleValue() : this(default(T), false) {}

        public ToggleValue(ToggleValue<T> obj) : this(obj.Value, obj.IsEnabled) {}

        public ToggleValue(T value) : this(value, true) {}

        /// <summary>
        /// Fields are written directly, so constructing never raises property-change events.
        /// </summary>
        public ToggleValue(T value, bool isEnabled)
        {
            m_value = value;
            m_isEnabled = isEnabled;
        }

        #endregion

        /// <summary>
        /// Toggle value
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public T Value
        {
            get { return m_value; }
            // There is no equality check, so assigning the same value again still raises both the
            // Value and VisibleValue notifications.
            set
            {
                m_value = value;
                OnPropertyChanged("Value");
                OnPropertyChanged("VisibleValue");
            }
        }

        /// <summary>
        /// If value is active or not
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                OnPropertyChanged("IsEnabled");
                OnPropertyChanged("VisibleValue");
            }
        }

        /// <summary>
        /// A single instance per closed type T is shared by every caller of Default, so calling
        /// Update or a setter on it changes it for all of them.
        /// </summary>
        private static readonly ToggleValue<T> s_defValue = new ToggleValue<T>(default(T), false);
        public static ToggleValue<T> Default
        {
            get { return s_defValue; }
        }

        public string VisibleValue
        {
            // A disabled value shows as an empty string rather than its text; for example, Value 5
            // with IsEnabled false gives an empty string.
            get { return IsEnabled ? Value.ToString() : string.Empty; }
        }

        /// <summary>
        /// A bare T converts to an enabled toggle, so assigning 5 yields IsEnabled true and
        /// ToString "On:5".
        /// </summary>
        public static implicit operator ToggleValue<T>(T value)
        {
            return new ToggleValue<T>(value);
        }

        public static explicit operator ToggleValue<T>(ImmutableToggleValue<T> value)
        {
            return new ToggleValue<T>(value.Value, value.IsEnabled);
        }

        /// <summary>
        /// Value is assigned before IsEnabled, so a listener reacting to the Value notification
        /// still sees the old IsEnabled. Four notifications are raised in total.
        /// </summary>
        public void Update(ToggleValue<T> obj)
        {
            Value = obj.Value;
            IsEnabled = obj.IsEnabled;
        }

        public void Update(ImmutableToggleValue<T> obj)
        {
            Value = obj.Value;
            IsEnabled = obj.IsEnabled;
        }

        public ImmutableToggleValue<T> ToImmutable()
        {
            return new ImmutableToggleValue<T>(Value, IsEnabled);
        }

        /// <summary>
        /// Goes through the setters, but the new object has no subscribers yet, so those
        /// notifications reach no one.
        /// </summary>
        public ToggleValue<T> Clone()
        {
            return new ToggleValue<T>
            {
                Value = Value,
                IsEnabled = IsEnabled
            };
        }

        /// <summary>
        /// An enabled value gives "On:" followed by the value, such as "On:5"; a disabled one gives
        /// just "Off" with no colon and no value.
        /// </summary>
        public override string ToString()
        {
            return $"{(IsEnabled ? "On:" : "Off")}{(IsEnabled ? Value.ToString() : "")}";
        }
    }

    [DataContract(Name = "ToggleValue2")]
    public sealed class ToggleValue<T, T2> : NotifyPropertyChanged
        where T : struct
        where T2 : struct
    {
        private T m_value;
        private T2 m_value2;
        private bool m_isEnabled;

        #region ctor

        /// <summary>
        /// Starts disabled, with default values for both T and T2.
        /// </summary>
        public ToggleValue()
        {
            IsEnabled = false;
        }

        public ToggleValue(T value, T2 value2) : this(value, value2, true) {}

        /// <summary>
        /// Assigns through the property setters, so each construction raises the Value, Value2 and
        /// IsEnabled notifications to a still empty subscriber list.
        /// </summary>
        public ToggleValue(T value, T2 value2, bool isEnabled)
        {
            Value = value;
            Value2 = value2;
            IsEnabled = isEnabled;
        }

        public ToggleValue(ToggleValue<T, T2> obj) : this(obj.Value, obj.Value2, obj.IsEnabled) {}

        #endregion

        /// <summary>
        /// Toggle value
        /// </summary>
        [DataMember]
        public T Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                OnPropertyChanged("Value");
                OnPropertyChanged("VisibleValue");
            }
        }

        /// <summary>
        /// Second toggle value
        /// </summary>
        [DataMember]
        public T2 Value2
        {
            get { return m_value2; }
            set
            {
                m_value2 = value;
                OnPropertyChanged("Value2");
                // A change to Value2 announces only VisibleValue2 and leaves VisibleValue
                // untouched.
                OnPropertyChanged("VisibleValue2");
            }
        }

        /// <summary>
        /// If values are active or not
        /// </summary>
        [DataMember]
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                // Toggling affects both visible strings, so both are announced.
                m_isEnabled = value;
                OnPropertyChanged("IsEnabled");
                OnPropertyChanged("VisibleValue");
                OnPropertyChanged("VisibleValue2");
            }
        }

        /// <summary>
        /// Shared by all callers, like the single-value Default.
        /// </summary>
        private static readonly ToggleValue<T, T2> s_defValue = new ToggleValue<T, T2>(default(T), default(T2), false);
        public static ToggleValue<T, T2> Default
        {
            get { return s_defValue; }
        }

        public string VisibleValue
        {
            get { return IsEnabled ? Value.ToString() : string.Empty; }
        }

        public string VisibleValue2
        {
            get { return IsEnabled ? Value2.ToString() : string.Empty; }
        }

        public void Update(ToggleValue<T, T2> obj)
        {
            Value = obj.Value;
            Value2 = obj.Value2;
            IsEnabled = obj.IsEnabled;
        }

        public void Update(ImmutableToggleValue<T, T2> obj)
        {
            // Applies Value, Value2 and IsEnabled in that order, raising one batch of
            // notifications per setter.
            Value = obj.Value;
            Value2 = obj.Value2;
            IsEnabled = obj.IsEnabled;
        }

        public static explicit operator ToggleValue<T, T2>(ImmutableToggleValue<T, T2> value)
        {
            return new ToggleValue<T, T2>(value.Value, value.Value2, value.IsEnabled);
        }

        public ImmutableToggleValue<T, T2> ToImmutable()
        {
            return new ImmutableToggleValue<T, T2>(Value, Value2, IsEnabled);
        }

        public ToggleValue<T, T2> Clone()
        {
            return new ToggleValue<T, T2>
            {
                Value = Value,
                Value2 = Value2,
                IsEnabled = IsEnabled
            };
        }

        public override string ToString()
        {
            // Enabled with 5 and 2.5 gives "On:5:2.5"; disabled gives "Off".
            return $"{(IsEnabled ? "On:" : "Off")}{(IsEnabled ? Value.ToString() : "")}{(IsEnabled ? ":" : "")}{(IsEnabled ? Value2.ToString() : "")}";
        }
    }
}
