using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Дисковый кэш. Чтение с диска, возможность добавления и перезаписи данных.
	/// </summary>
	public sealed class DataBarCache: BinaryCache<DataBar>
	{
		/// <summary>
		/// Новый дисковый кэш.
		/// </summary>
		/// <param name="rootFolder">Папка для размешения файла.</param>
		/// <param name="cacheName">Имя файла.</param>
		public DataBarCache(string rootFolder, string cacheName)
			: base(rootFolder, cacheName)
		{
		}

		public const int ListSizeIncr = 10240;

		/// <summary>
		/// Проверить баров на корректность.
		/// </summary>
		/// <param name="bars">Массив баров для проверки.</param>
		/// <returns>Проверенный массив баров.</returns>
		public static IList<DataBar> CheckCache(IList<DataBar> bars)
		{
			var ix = -1;
			for (var i = 0; i < bars.Count; i++)
			{
				if (bars[i].Ticks == 0)
				{
					ix = i;
				}
			}

			System.Diagnostics.Debug.Assert(ix < 0, "Invalid date in bar " + ix + " from " + bars.Count);
			if (ix < 0)
			{
				return bars;
			}

			var res = new List<DataBar>(((bars.Count / ListSizeIncr) + 1) * ListSizeIncr);
			res.AddRange(bars);
			return res.GetRange(ix + 1, res.Count - ix - 1);
		}
	}
}
