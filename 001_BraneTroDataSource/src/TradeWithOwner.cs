/*
 * A trade extended with its owning order, account, commission and comment info.
 */
using System.Xml.Serialization;

namespace BraneTro.DataSource
{
	public class TradeWithOwner : Trade, IAccountInfo
	{
		public TradeWithOwner(ICommentInfoWithPortfolio info = null)
		{
			// Stores a clone rather than the caller's object. When no info is given, a fresh
			// CommentInfoWithPortfolioId is created instead, so Info starts non-null either way.
			Info = (ICommentInfoWithPortfolio)info?.Clone() ?? new CommentInfoWithPortfolioId(string.Empty);
		}

		/// <summary>
		/// Id is an alias for TradeNo, so setting one changes the other.
		/// </summary>
		public TradeNumber Id { get { return TradeNo; } set { TradeNo = value; } }

		public ICommentInfoWithPortfolio Info { get; set; }

		public TradeNumber OrderId { get; set; }

		public Account Account { get; set; }

		/// <summary>
		/// Gives empty text when no account is set.
		/// </summary>
		public string AccountName => Account != null ? Account.Name : string.Empty;

		public bool IsBuy { get; set; }
		public bool IsRestored { get; set; }

		/// <summary>
		/// Размер комиссии для сделки. Реалтайм заполняет для Квика и статистики, История заполняет только в Статистике.
		/// </summary>
		public double Commission { get; set; }
		/// <summary>
		/// Валюта комиссии из Квика.
		/// </summary>
		public string CommissionCurrency { get; set; }

		// Don't support CustomFields for trades

		public override string ToString()
		{
			// Colon-separated fields: id, order id, security, price, date to milliseconds,
			// quantity, account, and comment text or <null>.
			return $"{Id}:{OrderId}:{SecurityName}:{Price}:{Date:yy-MM-dd HH:mm:ss.fff}:{Quantity}:{AccountName}:{(Info != null ? CommonOrderInfoUtils.GetCommentString(Info) : "<null>")}";
		}
	}
}
