/*
 * Carries the outcome of a transaction sent to a trade source: which source, success flag,
 * message, transaction and order numbers, and the comment.
 */
namespace BraneTro.DataSource
{
	public class TransactionInfo
	{
		/// <summary>
		/// Источник торговых данных.
		/// </summary>
        public ITradeSource DataSource { get; set; }

		/// <summary>
		/// Сообщение о результате исполнения транзакции.
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Флаг успеха/провала.
		/// </summary>
		public bool IsSuccess { get; set; }

		/// <summary>
		/// Номер транзакции(В терминах источника данных 'TransId').
		/// </summary>
		public TradeNumber TransactionId { get; set; }

		/// <summary>
		/// Номер заявки. Может быть -1.
		/// </summary>
		public TradeNumber OrderId { get; set; }

		public ICommentInfoWithPortfolio Comment { get; set; }

		public override string ToString()
		{
			// A null source or message prints as NULL. The comment is formatted with its own
			// ToString, and string.Format prints a null comment as empty text.
			return string.Format("[DS:{0}] TransID:{1}; OrderID:{2}; Msg:'{3}' Comment:{4}",
				DataSource != null ? DataSource.Name : "NULL", TransactionId, OrderId, Message ?? "NULL", Comment);
		}
	}
}
