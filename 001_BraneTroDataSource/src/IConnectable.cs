/*
 * Connection contract for data and broker sources. Progress is published as DSConnectionState
 * transitions through ConnectionStateChanged, while ConnectionLost and ConnectionRestored are
 * raised as separate events. The flag properties and CheckReadyForConnect give quick views of
 * readiness and connection health.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IConnectable
	{
		/// <summary>
		/// Handlers receive the source together with the old and new state, so they can react to a
		/// specific transition such as Connecting to Connected.
		/// </summary>
		event ConnectionStateChangeHandler ConnectionStateChanged;
		/// <summary>
		/// Reports traffic as one block length per event.
		/// </summary>
		event ConnectionTrafficHandler ConnectionTraffic;
		event EventHandler ConnectionLost;
		event EventHandler ConnectionRestored;

		void Connect();
		void Disconnect();

		/// <summary>
		/// Инициализация источника данных. Будет выполнена один раз перед использованием.
		/// </summary>
		bool Initialize();
		/// <summary>
		/// Скрипт измеения параметров источника данных или их создания в динамике.
		/// Вызывается после Initialize и подразумевает в себе факт завершения инициализации источника.
		/// Подключение к источнику разрешается только после вызова этого метода (наличие коннектора для источника проверяется в ESignal).
		/// FlashBack -- Вместе с проверкой коннектора переносим соединение к источнику после вызова этого метода, есть зависимости между свойствоми запуска скриптов и наличием соединения (Стоит присмотраться к разработке концепции "скрипт настройки компонента").
		/// </summary>
		bool OnEndInitialize();

		/// <summary>
		/// Флаг того, что есть соединение.
		/// </summary>
		bool IsConnected { get; }

		/// <summary>
		/// Флаг готовности к работе.
		/// </summary>
		bool IsReady { get; }

		/// <summary>
		/// Флаг того, что метод CheckReadyForConnect вернул для состояния IsLostConnection вместо true значение WaitConnection.
		/// Позволяет получить консистентную картину произошла ошибка при коннекте или всё ещё идёт повтор соединения.
		/// </summary>
		bool IsReadyForConnect { get; }

		/// <summary>
		/// Проверка готовности коннектора к работе.
		/// </summary>
		/// <param name="forScheduler">Возвращает ReadyForConnectState.WtihoutReconnect вместо WaitConnection в состоянии провиса соединения.</param>
		/// <returns>Состояние источника данных относительно возможности подключения к нему.</returns>
		ReadyForConnectState CheckReadyForConnect(bool forScheduler);

		/// <summary>
		/// Флаг того, что есть высокая вероятность того, что коннектор переключится автоматически.
		/// Или переключение уже произошло (в состояние Connecting).
		/// </summary>
		bool IsLostConnection { get; }

		/// <summary>
		/// Флаг того, что состояние коннектора Disconnected или Failed. В других состояниях - False.
		/// </summary>
		bool IsDisconnectedState { get; }

		/// <summary>
		/// IsDisconnectedState is true for exactly two values of this state, Disconnected and
		/// Failed.
		/// </summary>
		DSConnectionState ConnectionState { get; }

		/// <summary>
		/// Server clock, with IsServerTimeWasAproximated telling whether it may be only
		/// approximate.
		/// </summary>
		DateTime ServerTime { get; }
		TimeSpan ServerTimeLocalShift { get; }

		/// <summary>
		/// Не содержится ли в значениях серверного времени приближённых данных, к примеру из кэша.
		/// </summary>
		bool IsServerTimeWasAproximated { get; }
	}
}
