namespace BraneTro.DataSource
{

	/// <summary>
	/// Инструмент работы с оффлайн провайдером данных.
	/// </summary>
	public class OfflineSecurity : SecurityHelper
	{
		/// <summary>
		/// Gets or sets Folder.
		/// </summary>
		public string Folder { get; set; }

		/// <summary>
		/// Gets or sets MoneyDecimals.
		/// </summary>
		public int MoneyDecimals { get; set; }
	}
}
