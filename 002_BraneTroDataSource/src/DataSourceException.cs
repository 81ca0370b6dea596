using System;
using System.Runtime.Serialization;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Поставщик данных дал ошибку.
	/// </summary>
	[Serializable]
	public class DataSourceException : Exception
	{
		/// <summary>
		/// Создать.
		/// </summary>
		public DataSourceException()
		{
		}
		/// <summary>
		/// Создать.
		/// </summary>
		/// <param name="message">Сообещение.</param>
		public DataSourceException(string message) : base(message) { }

		/// <summary>
		/// Создать.
		/// </summary>
		/// <param name="message">Сообещение.</param>
		/// <param name="inner">Другое исключение.</param>
		public DataSourceException(string message, Exception inner) : base(message, inner) { }

		/// <summary>
		/// Создать.
		/// </summary>
		/// <param name="info">Информация для сериализации.</param>
		/// <param name="context">Контекст.</param>
		protected DataSourceException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}
}
