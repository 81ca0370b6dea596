/*
 * Optional capabilities a source reports through IDataSource.IsFeatureSupported. The values are
 * plain ordinals, not flags, so each feature is asked about separately.
 */
namespace BraneTro.DataSource
{
	public enum DataSourceFeatures
	{
		/// <summary>
		/// Поддерживает категории инструментов.
		/// </summary>
		SecurityCategories = 0,

		/// <summary>
		/// Хранит отложенные заявки дольше текущего дня.
		/// </summary>
		StayOrdersOnNextDay = 1,

		/// <summary>
		/// Возвращает новости.
		/// </summary>
		NewsSupported = 2,

		/// <summary>
		/// Возвращает бумаги с заменой вместо добавления.
		/// </summary>
		AsyncSecuritiesRequest = 3,

		/// <summary>
		/// Показывает как сохраненные так и подгруженные бумаги. Дубликатов нет, сохранились только свежие.
		/// </summary>
		CachedSecuritiesShowed = 4,

		/// <summary>
		/// Использует дополнительные площадки (альтернативного источника).
		/// </summary>
		UseAdditionalPlaces = 5,
	}
}
