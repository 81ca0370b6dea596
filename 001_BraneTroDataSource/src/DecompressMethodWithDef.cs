/*
 * Decompression method setting with localized descriptions, including an explicit choice to use
 * the default.
 */
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Numbered one above DecompressMethod: here 0 means use the default and Method1–Method3 are
	/// 1–3, whereas DecompressMethod has Method1 as 0.
	/// </summary>
	public enum DecompressMethodWithDef
	{
		/// <summary>
		/// Использовать метод по умолчанию
		/// </summary>
		[LocalizeDescription("DecompressMethodWithDef.Default")]
		Default = 0,
		/// <summary>
		/// Использовать метод копирования архива в памяти
		/// </summary>
		[LocalizeDescription("DecompressMethodWithDef.Method1")]
		Method1 = 1,
		/// <summary>
		/// Использовать метод копирования архива во временный файл
		/// </summary>
		[LocalizeDescription("DecompressMethodWithDef.Method2")]
		Method2 = 2,
		/// <summary>
		/// Использовать метод прямой распаковки
		/// </summary>
		[LocalizeDescription("DecompressMethodWithDef.Method3")]
		Method3 = 3,
	}
}
