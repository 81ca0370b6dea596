namespace BraneTro.DataSource
{
	/// <summary>
	/// Названия категорий блоков
	/// </summary>
	public static class BlockCategories
	{
		/// <summary>
		/// Составной элемент состоит из нескольких Pane, отображает их так, как указано в Properties
		/// </summary>
		public const string CanvasPane = "CanvasPane";

		/// <summary>
		/// Обработчик событий в CanvasPane
		/// </summary>
		public const string CanvasPaneHandler = "CanvasPaneHandler";

		/// <summary>
		/// Комментарий (под страницу)
		/// </summary>
		public const string Comment = "Comment";

		/// <summary>
		/// Страница кнопок
		/// </summary>
		public const string ControlPane = "ControlPane";

		/// <summary>
		/// Страница таблицы
		/// </summary>
		public const string DataGridPane = "DataGridPane";

		/// <summary>
		/// Страница графика
		/// </summary>
		public const string GraphPane = "GraphPane";

		/// <summary>
		/// Обработчик событий в GraphPane
		/// </summary>
		public const string GraphPaneHandler = "GraphPaneHandler";

		/// <summary>
		/// Группа (для конструкторных соединений)
		/// </summary>
		public const string Group = "Group";

		/// <summary>
		/// Окно, к которому можно привязаться
		/// </summary>
		public const string Window = "Window";

		/// <summary>
		/// Цикл 
		/// </summary>
		public const string Cycle = "Cycle";

		/// <summary>
		///  Блок обновления значения цикла
		/// </summary>
		public const string CycleValueUpdater = "CycleValueUpdater";
	}
}
