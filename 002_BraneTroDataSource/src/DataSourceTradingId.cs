using System;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Идентификатор сделки в источнике данных - в конструкторе указывается источник данных и id сделки
	/// </summary>
	public sealed class DataSourceTradingId : Tuple<string, long>
	{
		public DataSourceTradingId(string dsId, long tradeId) : base(dsId, tradeId) { }

		public DataSourceTradingId(IDataSource ds, long tradeId) : base(ds.Name, tradeId) { }

		public DataSourceTradingId(IDataSource ds, TradeNumber num) : base(ds.Name, num.LongValue) { }
	}
}
