namespace BraneTro.Utils
{
  using System;

  /// <summary>
  /// Пустой массив - очень часто используем, 
  /// тем не менее его нельзя объявить как константу.
  /// Требуется кеширование и глобальный доступ.
  /// </summary>
  public static class EmptyArrays
  {
    /// <summary>
    /// Пустой массив
    /// </summary>
    public static readonly bool[] Bool = new bool[0];
    /// <summary>
    /// Пустой массив
    /// </summary>
    public static readonly string[] String = new string[0];
    /// <summary>
    /// Пустой массив
    /// </summary>
    public static readonly double[] Double = new double[0];
    /// <summary>
    /// Пустой массив
    /// </summary>
    public static readonly int[] Int = new int[0];
    /// <summary>
    /// Пустой массив
    /// </summary>
    public static readonly DateTime[] DateTime = new DateTime[0];
    /// <summary>
    /// Пустой массив
    /// </summary>
    public static readonly object[] Object = new object[0];
  }
}
