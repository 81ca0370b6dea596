namespace BraneTro.DataSource
{
	/// <summary>
	/// Интерфейс, реализованный классом (бары), которые имену пользовательский айдишник.
	/// </summary>
	public interface IIdentificator
	{
		/// <summary>
		/// Id пользовательского инструмента или блока.
		/// </summary>
		int Id { get; }
	}
}
