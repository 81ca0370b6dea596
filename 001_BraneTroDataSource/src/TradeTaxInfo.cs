/*
 * Holds per-trade fee amounts reported by a broker.
 */
namespace BraneTro.DataSource
{
	public class TradeTaxInfo
	{
		public double BrokerTax { get; set; }

		/// <summary>
		/// Поле "Гербовый сбор" для брокера Алор
		/// </summary>
		public double StockTax { get; set; }
	}
}
