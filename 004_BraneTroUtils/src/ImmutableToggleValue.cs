/*
 * Read-only counterparts of ToggleValue: a value (or two) with an on/off flag.
 */
namespace BraneTro.Utils
{
    /// <summary>
    /// Value and IsEnabled are set only by the constructor and have no setters, so an instance
    /// never changes once built; T must be a value type.
    /// </summary>
    public sealed class ImmutableToggleValue<T> where T : struct
    {
        public ImmutableToggleValue(T value, bool isEnabled)
        {
            Value = value;
            IsEnabled = isEnabled;
        }

        public T Value { get; }

        public bool IsEnabled { get; }
    }

    /// <summary>
    /// Same as the one-value form with a second value of its own type; both type arguments must be
    /// value types.
    /// </summary>
    public sealed class ImmutableToggleValue<T, T2> where T : struct where T2 : struct
    {
        public ImmutableToggleValue(T value, T2 value2, bool isEnabled)
        {
            Value = value;
            Value2 = value2;
            IsEnabled = isEnabled;
        }

        public T Value { get; }

        public T2 Value2 { get; }

        public bool IsEnabled { get; }
    }
}
