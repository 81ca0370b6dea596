/*
 * Security kinds as bit flags, so a filter can combine several kinds, and the agent type and agent
 * event enums.
 */
using System;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Values can be OR-ed, for example Share | PreferredShare = 12, and tested with HasFlag. Empty
	/// (0) means no kind is set, and bit 1 &lt;&lt; 7 is left unassigned.
	/// </summary>
	[Flags]
	public enum ActiveType
	{
		/// <summary>
		/// Нету инструментов
		/// </summary>
		Empty = 0,

		/// <summary>
		/// Неопределеный
		/// </summary>
		Undefined = 1,

		/// <summary>
		/// Неизвестный
		/// </summary>
		Unknown = 1 << 1,

		/// <summary>
		/// Обыкновения акция
		/// </summary>
		Share = 1 << 2,

		/// <summary>
		/// Привелигированная акция
		/// </summary>
		PreferredShare = 1 << 3,

		/// <summary>
		/// Акция паевого фонда
		/// </summary>
		FundShare = 1 << 4,

		/// <summary>
		/// Американская депозитарная расписка
		/// </summary>
		ADR = 1 << 5,

		/// <summary>
		/// Купюра
		/// </summary>
		Currency = 1 << 6,

		/// <summary>
		/// Облигация с нулевым купоном
		/// </summary>
		ZeroCouponBond = 1 << 8,

		/// <summary>
		/// Обыкновенная облигация
		/// </summary>
		CouponBond = 1 << 9,

		/// <summary>
		/// Индекс
		/// </summary>
		Index = 1 << 10,

		/// <summary>
		/// Товарный индекс
		/// </summary>
		CommodityIndex = 1 << 11,

		/// <summary>
		/// Фьючерс
		/// </summary>
		Futures = 1 << 12,

		/// <summary>
		/// Each futures variant has its own bit, so a test for Futures alone does not match
		/// FuturesCalculated, FuturesDelivery or FutureSpread.
		/// </summary>
		FuturesCalculated = 1 << 13,

		FuturesDelivery = 1 << 14,

		FutureSpread = 1 << 15,

		/// <summary>
		/// Опцион покупки
		/// </summary>
		OptionCall = 1 << 16,

		/// <summary>
		/// Опцион продажи
		/// </summary>
		OptionPut = 1 << 17,

		/// <summary>
		/// Контракт на разницу цен
		/// </summary>
		CFD = 1 << 18,

		/// <summary>
		/// Любой тип: фильтр с этим флагом пропускает все бумаги.
		/// </summary>
		All = 1 << 19,

		/// <summary>
		/// Фьючерс срочного рынка (базовый актив опциона).
		/// </summary>
		Forts = Futures,
	}

	/// <summary>
	/// Plain enum, not flags; Script is 0 and so is the default.
	/// </summary>
	public enum AgentType
	{
		Script,

		Follower
	}

	/// <summary>
	/// Plain enum; each value names a single event.
	/// </summary>
	public enum AgentEventType
	{
		ForgetTradeErrors,

		ClosePositions,
	}
}
