using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using BraneTro.Logging;
using BraneTro.Utils;
using Security = BraneTro.DataSource.Security;
// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
// ReSharper disable IdentifierTypo
// ReSharper disable UseDeconstruction
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable JoinDeclarationAndInitializer
// ReSharper disable UnusedMember.Global
// ReSharper disable ArrangeObjectCreationWhenTypeNotEvident
// ReSharper disable ClassNeverInstantiated.Local
// ReSharper disable CommentTypo
// ReSharper disable UnusedParameter.Local
// ReSharper disable UnusedMember.Local
// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable StringLiteralTypo

namespace BraneTro.DataSource
{
    /// <summary>
    /// Сервисные функции для работы с поставщиком данных.
    /// </summary>
    public static class DsUtils
    {
        /// <summary>
        /// Проверяет, что время находится вне основной сессии Московской
        /// Биржи (до 10:30 или 10:00 и с 18:40 или 18:45, в зависимости от даты).
        /// </summary>
        /// <param name="date">Проверяемое время.</param>
        /// <returns>true, если время вне основной сессии.</returns>
        public static bool CheckMicexSession(DateTime date)
        {
            if (date.Year > 2013 || date.Year == 2013 && date.Month >= 9)
            {
                return !(date.Hour >= 10 && date.Hour < 19) || date.Hour == 18 && date.Minute >= 40;
            }

            if (date.Year > 2011 || date.Year == 2011 && date.Month >= 9)
            {
                return !(date.Hour >= 10 && date.Hour < 19) || date.Hour == 18 && date.Minute >= 45;
            }

            return date.Hour < 10 || date.Hour == 10 && date.Minute < 30
					 || date.Hour >= 19 || date.Hour == 18 && date.Minute >= 45;
        }

		/// <summary>
		/// Расчет базового актива.
		/// </summary>
		/// <param name="securities">Список ценных бумаг Форт.</param>
		public static void UpdateFortsOptionBases(SecurityCollection securities)
		{
			lock (securities.Locker)
			{
				foreach (var security in securities.Where(s => ActiveTypeHelper.IsOption(s.ActiveType) && s.BaseSecurity == null))
				{
					DsUtils.SetFortsOptionBase(security, securities);
					securities.Update(security);
				}
			}
		}

		/// <summary>
		/// Рассчитать базовый актив для Форт.
		/// </summary>
		/// <param name="security">Опцион.</param>
		/// <param name="securities">Список инструментов Форт.</param>
		public static void SetFortsOptionBase(IDataSourceSecurity security, SecurityCollection securities)
		{
			if (!ActiveTypeHelper.IsOption(security.ActiveType)) return;
			// ищем по кодам RTS-9.09_06F160 (FullName, в файлах данных от Финама)
			// и по коду RIMS6F160000BR (Id, fullname варианта коллекции - RTS Standard-6.06_06F FullName)
			// а также по кодам типа RUA4E 17250BA (с пробелом перед страйком)
			var fullname = security.FullName;
			if (security.FullName.IndexOf ('-') > 5) fullname = security.Id;

			int indexOf = fullname.IndexOf('.');
			if (indexOf < 0) return;
			var indexOfM = fullname.IndexOf('M', indexOf);
			if (indexOfM < 0) return;
			var baseSecurityFullName = fullname.Substring(0, indexOfM);

			IDataSourceSecurity baseSecurity = securities.GetSecurityById(baseSecurityFullName) ?? securities.GetSecurityByFullName(baseSecurityFullName);
			if (baseSecurity != null && !baseSecurity.ActiveType.HasFlag(ActiveType.Forts))
				baseSecurity = null;

			var fortsOption = (Security)security;

			fortsOption.BaseSecurity = baseSecurity;
			if (baseSecurity != null)
			{
				var sExpDate = fullname.Substring(indexOfM + 1, 6);
				fortsOption.ExpirationDate = DateTime.ParseExact(sExpDate, "ddMMyy", s_ciEng);

				var indexOfA = fullname.IndexOf(' ', indexOfM);
				if (indexOfA < 0) indexOfA = fullname.IndexOf('A', indexOfM);
				if (indexOfA < 0) indexOfA = fullname.IndexOf('E', indexOfM);
				if (indexOfA >= 0)
				{
					fortsOption.Strike = Double.Parse(fullname.Substring(indexOfA + 1), s_ciEng);
				}
			}
		}

	    [Conditional("DEBUG")]
	    public static void DsDebugOnly(this ILogger log, string message)
	    {
            LoggerManager.Debug(log, message);
	    }

		[Conditional("DEBUG")]
		public static void DebugFormatOnly(this ILogger log, string message, params object[] args)
		{
			log.LogDebug(message, args);
		}

		[Conditional("DEBUG")]
		public static void DebugOnly(this ILogger log, string message, params object[] args)
		{
			log.LogDebug(message, args);
		}

        private static readonly System.Globalization.CultureInfo s_ciEng = new System.Globalization.CultureInfo("en-US");

		/// <summary>
		/// Перевод, отображающий статус инструмента в курсе Finam.
		/// </summary>
		/// <param name="svalue">Статус инструмента в курсе Finam.</param>
		/// <returns>Перевод или исходное значение для неизвестного статуса.</returns>
		public static string MakeStatusDescription(string svalue)
		{
			switch (svalue)
			{
				case "N":
					return RM.GetString("TradeStatus.NotTradable"); // недоступен
				case "O":
				case "0":
					return RM.GetString("TradeStatus.Open"); // Сессия открыта
				case "C":
				case "3":
				case "4":
					return RM.GetString("TradeStatus.Closed"); // Сессия закрыта
				case "F":
				case "2":
				case "5":
					return RM.GetString("TradeStatus.Closing"); // Идет закрытие сессии
				case "B":
					return RM.GetString("TradeStatus.Break"); // Перерыв в торговле
				case "T":
				case "1":
					return RM.GetString("TradeStatus.Trade"); // Торговля
				case "L":
					return RM.GetString("TradeStatus.AfterTrade"); // After-trading – торговля завершена, идет расчет параметров.
				case null:
				case "":
					return RM.GetString("TradeStatus.NoStatus");
				default:
					return svalue;
			}
		}

		/// <summary>
		/// Группирует бары для указанного интервала.
		/// </summary>
		/// <param name="newbars">Исходные бары.</param>
		/// <param name="interval">Конечный интервал.</param>
		/// <param name="preferredInterval">Исходный интервал.</param>
		/// <param name="tradeSource">Источник данных.</param>
		/// <returns>Сгруппированные бары.</returns>
		public static List<IDataBar> GetCompressed(List<IDataBar> newbars, Interval interval, Interval preferredInterval, ITradeSource tradeSource)
		{
			if (newbars.Count > 0 && interval != preferredInterval)
			{
				var ctm = tradeSource?.ServerTime ?? DateTime.MinValue;
				var bars = BarUtils.CompressTo(newbars, preferredInterval, interval, 0.0, 0, 0, 0);
				var last = bars[bars.Count - 1];
				var lastEndDate = last.Date.Add(preferredInterval.Shift);
				if (ctm == DateTime.MinValue || (tradeSource.IsServerTimeWasAproximated && ctm < lastEndDate))
				{
					// при агрегировании - этот бар должен был закончится, но сервер еще в него тикает
					if (bars[bars.Count - 1].Date == preferredInterval.AlignTradeDate(newbars[newbars.Count - 1].Date.Add(interval.Shift)))
						bars.RemoveAt(bars.Count - 1);
				}
				newbars = bars;
			}
			return newbars;
		}
	}
}
