/*
 * Security data feed that also gets connection lifecycle callbacks on top of ISecurityData.
 */
namespace BraneTro.DataSource
{
	public interface IConnectableSecurityData : ISecurityData
	{
		/// <summary>
		/// Вызывается из агента после получения сообщения о подключении к системе (DSConnectionState.Connected).
		/// Реализация не обязательна, если не даои - будет пустой метод.
		/// </summary>
		void OnAfterConnect();
		/// <summary>
		/// Вызывается из агента после получения сообщения о отключение от системы (DSConnectionState.??).
		/// Реализация не обязательна, если не даои - будет пустой метод.
		/// </summary>
		void OnAfterDisconnect();
	}
}
