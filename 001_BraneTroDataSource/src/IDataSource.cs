/*
 * Main contract for a data source. It lists securities through ISecuritiesInfo, hands out an
 * ISecurityData feed for each security, and carries settings, capabilities and names.
 */
namespace BraneTro.DataSource
{
	public interface IDataSource : ISecuritiesInfo
	{
		/// <summary>
		/// Вернуть интерфейс раздачи торговых данных для указанной бумаги.
		/// </summary>
		/// <param name="security">Информация о бумаге.</param>
		ISecurityData GetSecurityData(IDataSourceSecurity security);

		/// <summary>
		/// Settings is an untyped object, so each source defines its own settings type.
		/// </summary>
		event SettingsChangedHandler SettingsChanged;
		object Settings { get; set; }

		/// <summary>
		/// Asked with one DataSourceFeatures value at a time.
		/// </summary>
		bool IsFeatureSupported(DataSourceFeatures feature);

		/// <summary>
		/// В этом свойстве сохраняется самоназвание источника для идентификации и хранения.
		/// </summary>
		string Name { get; }
		/// <summary>
		/// Название, которое используется непосредственно для показа пользователю.
		/// </summary>
		string VisualName { get; }
		/// <summary>
		/// Базовый каталог данных
		/// </summary>
		string BaseDataFolder { get; }
		/// <summary>
		/// Является ли коннектор демо.
		/// </summary>
		bool IsDemo { get; }
	}
}
