/*
 * Contracts for historical and file-based data sources. IFileDataSource extends
 * IHistoricalDataSource, which extends IDataSource, and adds a data directory, money decimals and
 * a real-time skip delay in seconds.
 */
namespace BraneTro.DataSource
{
	public interface IHistoricalDataSource : IDataSource
	{
		/// <summary>
		/// Метод для получения количества цифр для заданного инструмента.
		/// </summary>
		int GetMoneyDecimals(IDataSourceSecurity sec);
	}

	public interface IFileDataSource : IHistoricalDataSource
	{
		string Directory { get; }
		/// <summary>
		/// Количество цифр правее десятичной точки для целевых денег (рубли).
		/// </summary>
		int MoneyDecimals { get; }
		/// <summary>
		/// Задержка по времени, использующаяся для получения срама до включительной секунды RT блока.
		/// </summary>
		double RtSkipSeconds { get; }
	}
}
