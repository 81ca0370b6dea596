/*
 * Lifecycle states of a connection to a data or broker source, as passed in old/new pairs to
 * ConnectionStateChangeHandler. Disconnected is the first member, so it is the enum's default
 * value.
 */
namespace BraneTro.DataSource
{
	public enum DSConnectionState
	{
		/// <summary>
		/// Нету подключения
		/// </summary>
		Disconnected,

		/// <summary>
		/// Идет процесс аутентификации
		/// </summary>
		Authenticating,

		/// <summary>
		/// Идет процесс установки подключения.
		/// </summary>
		Connecting,

		/// <summary>
		/// Установлено подключение, идет загрузка бумаг.
		/// </summary>
		Loading,

		/// <summary>
		/// Установлено подключение, загрузка завершена.
		/// </summary>
		Connected,

		/// <summary>
		/// Идет процесс отключения.
		/// </summary>
		Closing,

		/// <summary>
		/// Порван канал связи и клиент не имеет информации для переподключения.
		/// </summary>
		Broken,

		/// <summary>
		/// На последней попытке соединение не было установлено.
		/// </summary>
		Failed,

		/// <summary>
		/// Связь потеряна, источник переподключается.
		/// </summary>
		Lost,
		ConnectionLost = Lost,
		Reconecting,
		Ready = Connected,
		Synchronizing = Loading,
		Synchronized = Connected,
		Disconnect = Disconnected,
		Disconnecting = Closing,
		Down = Broken,
		BadConnectionState = Failed,
	}
}
