/*
 * Returns the DescriptionAttribute text of an enum value, or its name when there is none, by
 * looking up the public field whose name is the value's ToString() result on the enum type.
 */
namespace BraneTro.Utils
{
  using System.ComponentModel;
  using System.Reflection;

  public static class EnumExtensions
  {
    public static string GetDescription<T>(this T value) where T : struct
    {
      var type = typeof(T);
      string name = value.ToString();
      // A value with no field of its own, such as a combined flags value or an undefined number,
      // gives a null field here and so no attribute, and its name is returned.
      var fi = type.GetField(name);
      var attr = (DescriptionAttribute)fi?.GetCustomAttribute(typeof(DescriptionAttribute));

      return attr != null
        ? attr.Description
        : name;
    }

    public static string GetNullableDescription<T>(this T? value) where T : struct
    {
      // Null gives an empty string; otherwise ToString on the nullable returns the underlying name
      // and the lookup matches GetDescription.
      if (!value.HasValue)
        return string.Empty;

      var type = typeof(T);
      string name = value.ToString();
      var fi = type.GetField(name);
      var attr = (DescriptionAttribute)fi?.GetCustomAttribute(typeof(DescriptionAttribute));

      return attr != null
        ? attr.Description
        : name;
    }
  }
}
