/*
 * Tags attached to orders and trades: the creating block, the trading system, a signal name and a
 * user note. ICommentInfoWithPortfolio adds slippage, order type and the portfolio's own order
 * number, and ICommonOrderInfo adds side and price. Each level extends the one before, so any
 * order info can be used where plain comment info is expected.
 */
using System;

namespace BraneTro.DataSource
{
	public interface ICommentInfo
	{
		/// <summary>
		/// Id системного блока или блока создавшего заявку.
		/// </summary>
		int ContainerId { get; set; }

		/// <summary>
		/// Название торговой системы создавшей заявку.
		/// </summary>
		string TradeName { get; set; }

		/// <summary>
		/// Название торгового сигнала.
		/// </summary>
		string Signal { get; set; }

		/// <summary>
		/// Юзерский комментарий.
		/// </summary>
		string Note { get; set; }
	}

	/// <summary>
	/// Cloneable, which lets TradeWithOwner keep its own copy of the info it is given.
	/// </summary>
	public interface ICommentInfoWithPortfolio : ICommentInfo, ICloneable
	{
		/// <summary>
		/// Слипейдж. Если null то используется значение по умолчанию. 0 - не задано явно - не указано в кавычках заявки.
		/// </summary>
		double? Slippage { get; set; }
		/// <summary>
		/// Тип заявки.
		/// </summary>
		OrderType OrderType { get; set; }
		/// <summary>
		/// Номер заявки в портфеле. Что-бы Портфель был независим от источника данных.
		/// </summary>
		long PortfolioOrderId { get; set; }
	}

	/// <summary>
	/// Full order description: comment tags and portfolio data plus side and limit price.
	/// </summary>
	public interface ICommonOrderInfo : ICommentInfoWithPortfolio, ICommentInfo, ICloneable
	{
		/// <summary>
		/// Признак покупки/продажи. Истина - покупка.
		/// </summary>
		bool IsBuy { get; set; }

		/// <summary>
		/// Цена заявки.
		/// </summary>
		double OrderPrice { get; set; }
	}
}
