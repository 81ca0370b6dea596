namespace BraneTro.DataSource
{
	/// <summary>
	/// Позволяет сохранить информацию о транзакциях в хранилище.
	/// </summary>
	public interface IConditionalHelperFeedback : ITradeSource
	{
		/// <summary>
		/// Транзакции.
		/// </summary>
		OrderInfo[] Orders { get; }

		/// <summary>
		/// Сохранить транзакцию.
		/// </summary>
		/// <param name="comment">Транзакция.</param>
		/// <returns>Id транзакции.</returns>
		long NewTransaction(ICommentInfo comment);

		/// <summary>
		/// Обновить информацию о транзакции.
		/// </summary>
		/// <param name="id">Id транзакции.</param>
		/// <param name="orderId">Id заявки, к которой относится транзакция.</param>
		/// <param name="message">Сообщение от биржи о результате вызова функции управления.</param>
		/// <param name="isRejected">Признак отклонения транзакции.</param>
		/// <param name="isSuccess">Признак успешности обработки.</param>
		void UpdateTransaction(TradeNumber id, TradeNumber orderId, string message, bool isRejected, bool isSuccess);
	}
}
