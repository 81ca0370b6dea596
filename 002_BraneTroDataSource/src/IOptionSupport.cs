/*
 * Option contract for data sources that also provide security information. Options can be listed
 * for all places, for one place, or by a filter with an optional callback. A single option can be
 * fetched by base asset name, strikes can be chosen with a SecuritySelectorDelegate, and options
 * can be loaded for a base security.
 */
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Делегат, вызывающийся при запросе на доступные инструменты опциона.
	/// </summary>
	/// <param name="options">Перечень доступных инструментов.</param>
	public delegate void NewOptionsInfo(IEnumerable<OptionSecurity> options);

	/// <summary>
	/// Предоставляет возможность работы с финансовыми инструментами, представляющими собой опционы.
	/// </summary>
	public interface IOptionSupport : IDataSource, ISecuritiesInfo
	{
		/// <summary>
		/// Запрашивает из внешнего источника данных все доступные финансовые инструменты в качестве опционов.
		/// </summary>
		/// <returns>Перечень доступных инструментов.</returns>
		IEnumerable<OptionSecurity> GetOptions();

		/// <summary>
		/// Запрашивает из внешнего источника данных все доступные финансовые инструменты в качестве опционов на заданной торговой площадке.
		/// </summary>
		/// <returns>Перечень доступных инструментов.</returns>
		IEnumerable<OptionSecurity> GetOptions(string tradePlaceId);

		/// <summary>
		/// Асинхронно запрашивает из внешнего источника данных все доступные финансовые инструменты в качестве опционов с указанным именем и 
		/// типом базового актива на указанной торговой площадке.
		/// </summary>
		/// <param name="filter">Фильтр.</param>
		/// <param name="activeType">Тип базового актива.</param>
		/// <param name="placeId">Торговая площадка.</param>
		/// <param name="newInfos">Делегат, вызывающийся при запросе на доступные инструменты опциона.</param>
		/// <param name="exactMatch">Признак говорящий, что <paramref name="filter"/> используется как фильтр для полного имени исполнения. </param>
		/// <returns>Перечень доступных инструментов.</returns>
		IEnumerable<OptionSecurity> GetOptions(string filter, ActiveType activeType, string placeId, NewOptionsInfo newInfos = null, bool exactMatch = false);

		/// <summary>
		/// Запрашивает указанный финансовый инструмент в качестве опциона.
		/// </summary>
		/// <param name="baseActiveName">Имя финансового инструмента (базового актива для опциона).</param>
		/// <returns>Опцион соответствующий полученному имени инструмента.</returns>
		OptionSecurity GetOption(string baseActiveName);

		/// <summary>
		/// Отфильтровывает ряд опционов в соответствии с критериями заданными в делегате.
		/// </summary>
		/// <param name="dlg">Делегат с критериями для выборки опционов.</param>
		/// <returns>Перечень отфильтрованных опционов.</returns>
		IEnumerable<IDataSourceSecurity> SelectOptionStrikes(SecuritySelectorDelegate dlg);

		/// <summary>
		/// Takes the base security and returns nothing, unlike the GetOptions overloads.
		/// </summary>
		void LoadOptions(IDataSourceSecurity baseSecurity);
	}
}
