/*
 * Describes a tradable instrument as a data source sees it: identity, venue, lot and price-step
 * rules, margin, expiry and links to an underlying. Trade.QuantityInLots divides quantity by
 * LotSize.
 */
using System;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Extends IFormattable, so instances can be formatted with a format string.
	/// </summary>
	public interface IDataSourceSecurity : IFormattable
	{
		string Id { get; }
		string Name { get; }
		string FullName { get; }
		string Comment { get; }
		/// <summary>
		/// Валюта.
		/// Возможно совпадает с TradePlace.
		/// </summary>
		string Currency { get; }
		/// <summary>
		/// Информация о месте торговли бумагой. Содержит идентификатор, человекочитаемое имя и ссылку на источник данных.
		/// </summary>
		IDataSourceTradePlace TradePlace { get; }
		/// <summary>
		/// Имя источника данных для котировок.
		/// </summary>
		string DSName { get; }
		/// <summary>
		/// Лот.
		/// </summary>
		double LotSize { get; }
		/// <summary>
		/// Шаг цены для входа в лот.
		/// </summary>
		double LotTick { get; }

		double Margin { get; }
		/// <summary>
		/// Количество знаков после запятой.
		/// </summary>
		int Decimals { get; }
		/// <summary>
		/// Количество знаков после запятой в комиссии.
		/// </summary>
		int BalanceDecimals { get; }
		/// <summary>
		/// Шаг цены.
		/// </summary>
		double Tick { get; }
		/// <summary>
		/// Метод пришёл из-за изменения методики Tick.
		/// </summary>
		/// <param name="price">Цена для которой определяется шаг цены.</param>
		double GetTick(double price);
		/// <summary>
		/// Истек срок обращения инструмента.
		/// </summary>
		bool Expired { get; }
		/// <summary>
		/// Является бумога денегами.
		/// </summary>
		bool IsMoney { get; }
		/// <summary>
		/// Информация для дробления бумаги.
		/// </summary>
		ActiveType ActiveType { get; }
		bool IsOption { get; }
		/// <summary>
		/// Базовый актив для деривативов. Для остальных - null;
		/// </summary>
		IDataSourceSecurity BaseSecurity { get; }
		/// <summary>
		/// Страйк для опционов. Для остальных - 0.
		/// </summary>
		double Strike { get; }

		/// <summary>
		/// Expiry date; Expired reports whether it has passed.
		/// </summary>
		DateTime ExpirationDate { get; }
		/// <summary>
		/// Метод ищет подходящую цену заявки, если заявка фьючерсная.
		/// </summary>
		/// <param name="price">Цена заявки.</param>
		double ReducedPrice(double price);
		/// <summary>
		/// Takes entry and exit prices and a number of lots.
		/// </summary>
		double CalculatePnL(double entryPrice, double exitPrice, double lots);
	}
}
