using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BraneTro.Logging;
using BraneTro.Utils;
// ReSharper disable UnusedMember.Global

namespace BraneTro.DataSource
{
	/// <summary>
	/// Вспомогательный класс для реализации функциональности навигации по истории
	/// подключений. Не следует реализовывать интерфейс IConnectable - вместо этого
	/// унаследуйтесь от этого класса и интерфейс будет реализован автоматически.
	/// </summary>
	/// <seealso cref="IConnectable" />
	public abstract class ConnectableHelper : ServerTimeHelper, IConnectable, INotifyPropertyChanged
	{
		private volatile DSConnectionState m_connectionState = DSConnectionState.Disconnected;
		/// <summary>
		/// Текущий статус подключения.
		/// </summary>
		public virtual DSConnectionState ConnectionState
		{
			get { return m_connectionState; }
			set
			{
				bool oldIsConnected, oldIsReady;
				DSConnectionState oldConnectionState;

				lock (m_connectionStateLock)
				{
					if (m_connectionState == value) return;

					oldIsConnected = IsConnected;
					oldIsReady = IsReady;
					oldConnectionState = m_connectionState;

					m_connectionState = value;
					LastConnectionStateChangeDateTime = DateTime.Now;

					m_lostConnection |= oldConnectionState == DSConnectionState.Ready
						&& value == DSConnectionState.ConnectionLost;
				}

				OnConnectionStateChanged(oldConnectionState, m_connectionState);

				if (oldConnectionState == DSConnectionState.Ready
					&& value == DSConnectionState.ConnectionLost)
				{
					OnConnectionLost();
				}

				if (IsReady != oldIsReady)
				{
					OnPropertyChanged(nameof(IsReady));
				}

				if (IsConnected != oldIsConnected)
				{
					OnPropertyChanged(nameof(IsConnected));
				}

				if (m_lostConnection && IsReady)
				{
					m_lostConnection = false;
					OnConnectionRestored();
				}
			}
		}
		protected readonly object m_connectionStateLock = new object();

		protected readonly object m_doDisconnectLock = new object();

		/// <summary>
		/// Произошло изменение статуса подключения.
		/// </summary>
		public event ConnectionStateChangeHandler ConnectionStateChanged;

		/// <summary>
		/// Произошло изменение трафика (входящего или исходящего).
		/// </summary>
		public event ConnectionTrafficHandler ConnectionTraffic;

		/// <summary>
		/// Произошла утеря подключения.
		/// </summary>
		public event EventHandler ConnectionLost;

		/// <summary>
		/// Произошло восстановление соединения после утери.
		/// </summary>
		public event EventHandler ConnectionRestored;

		/// <summary>
		/// Устанавливает внутренний статус "у нас был коннект, пропал, но источник еще не об этом знает, мы готовимся к переподключению".
		/// </summary>
		protected bool m_lostConnection;

		/// <summary>
		/// Строка с зашифрованным паролем сессии.
		/// </summary>
		protected string m_sessionPassword;

		/// <summary>
		/// Была ли утеря подключения.
		/// </summary>
		public bool IsLostConnection
		{
			get { return m_lostConnection; }
		}

		/// <summary>
		/// Получить определение, почему пропал коннект.
		/// Обычно этот метод дергается при таймаутах, когда непонятно: то ли источник потерял коннект, то ли проблема с сетью,
		/// а идея в том, чтобы привязать таймаут к логическому состоянию "нет контакта с источником". Существует 2 варианта ответа:<br/>
		/// 1) Мы знаем, что потеря произошла, и по статусу долго не перепривязываемся<br/>
		/// 2) Источник об этом еще не знает, и по стратегии быстрый таймаут и быстрое поднятие отвалившихся транспортных коннектов.
		/// </summary>
		/// <returns>Статус подключения.</returns>
		public DSConnectionState GetLostConnectionState ()
		{
			if (ConnectionState == DSConnectionState.Ready)
				return DSConnectionState.ConnectionLost; // Коннект-то в порядке - но мы думаем, что он есть? Таймаут по сетке однозначно.
			return m_lostConnection ? DSConnectionState.ConnectionLost : DSConnectionState.Connecting; // мы прилегли покемарить, пока все не отвалилось по-настоящему
		}

		/// <summary>
		/// Нет подключения.
		/// </summary>
		public bool IsDisconnectedState
		{
			get
			{
				return !IsConnected;
			}
		}

		protected ConnectableHelper ()
		{
			LastConnectionStateChangeDateTime = DateTime.Now;
		}

		protected void WaitForConnect()
		{
			AppUtils.QueueUserWorkItem(CheckIsConnected, TaskCreationOptions.LongRunning);
			while ((DateTime.Now - LastConnectionStateChangeDateTime).TotalSeconds < 0.5)
				Thread.Sleep(100);
		}

		protected virtual void CheckIsConnected()
		{
		}

		/// <summary>
		/// Разорвать ранее установленные соединения.
		/// Может вызываться более одного раза при вызове Dispose.
		/// </summary>
		public virtual void Disconnect()
		{
			m_lostConnection = false;
			lock (m_doDisconnectLock)
			{
				try
				{
					DoDisconnect();
				}
				catch (Exception e)
				{
					LoggerManager.Error(s_log, "Disconnect error: ", e);
				}
			}
		}

		/// <summary>
		/// Выполнить разрыв ранее установленных соединений.
		/// Этот вызов потокобезопасен.
		/// </summary>
		protected abstract void DoDisconnect();

		/// <summary>
		/// Подключиться к источнику данных.
		/// </summary>
		public abstract void Connect();

		/// <summary>
		/// Вызывается при окончании инициализации подключения - например, на событии ISchemeService.EndLoad.
		/// </summary>
		public virtual bool OnEndInitialize()
		{
			return true;
		}

		/// <summary>
		/// Состояние подключения: Подключено или некоторые стадии подключения/2 или Некоторые стадии отключения.
		/// </summary>
		public bool IsConnected => IsConnectedState(ConnectionState);

		/// <summary>
		/// Состояние подключения: Подключено к источнику и не находится в состоянии авторизации.
		/// </summary>
		public bool IsConnectedButNotAuthenticating => IsConnected && ConnectionState != DSConnectionState.Authenticating && ConnectionState != DSConnectionState.Connected;

		/// <summary>
		/// Состояние подключения - "готов к работе".
		/// </summary>
		public bool IsReady => ConnectionState == DSConnectionState.Ready;

		/// <summary>
		/// Класс является реализацией провайдера данных, которого можно подключить к ISchemeService.Connection
		/// </summary>
		public virtual bool IsReadyForConnect => true;

		public virtual ReadyForConnectState CheckReadyForConnect(bool forScheduler)
		{
			return ReadyForConnectState.Yes;
		}

		/// <summary>
		/// Проверить готовность для подключения.
		/// </summary>
		/// <param name="forScheduler">Проверка для планировщика.</param>
		/// <param name="settings">Экземпляр настроек.</param>
		/// <returns> ReadyForConnectState.Yes, если все нормально, иначе описание проблемы. </returns>
		protected ReadyForConnectState CheckReadyForConnectInternal(bool forScheduler, IConnectableSettings settings)
		{
			return CheckReadyForConnectInternal(forScheduler, settings.Login, settings.Password, settings.AskLoginPassword,
				settings.SavePassword);
		}

		/// <summary>
		/// Проверить готовность для подключения.
		/// </summary>
		/// <param name="forScheduler">Проверка для планировщика.</param>
		/// <param name="login">Логин</param>
		/// <param name="password">Пароль</param>
		/// <param name="askLoginPassword">Запрос логина и пароля.</param>
		/// <param name="savePassword">Сохранить ли пароль.</param>
		/// <returns> ReadyForConnectState.Yes, если все нормально, иначе описание проблемы. </returns>
		protected ReadyForConnectState CheckReadyForConnectInternal(bool forScheduler, string login, string password, bool askLoginPassword, bool savePassword)
		{
			if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
				return ReadyForConnectState.NoLogin;

			if (forScheduler)
			{
				if (askLoginPassword)
					return ReadyForConnectState.SchedulerCanNotConnectToAskingLoginPassword;
				if (!savePassword)
					return ReadyForConnectState.SchedulerRequeresSavePassword;
			}
			return ReadyForConnectState.Yes;
		}

		/// <summary>
		/// Последнее изменение ConnectionState.
		/// </summary>
		public DateTime LastConnectionStateChangeDateTime { get; private set; }

		/// <summary>
		/// Возвращает true, если state обозначает что ситуацию "мы подключены к источнику, не обязательно в норме, может идет поиск ссессии").
		/// </summary>
		/// <param name="dsConnectionState">Статус подключения для проверки.</param>
		/// <returns>true, если state обозначает что ситуацию "мы подключены к источнику</returns>
		public static bool IsConnectedState(DSConnectionState dsConnectionState)
		{
			return
				dsConnectionState != DSConnectionState.Disconnected &&
				dsConnectionState != DSConnectionState.ConnectionLost &&
				dsConnectionState != DSConnectionState.Failed &&
				dsConnectionState != DSConnectionState.Connecting;
		}

		/// <param name="oldState">Старый статус подключения.</param>
		/// <param name="newState">Новый статус подключения.</param>
		protected virtual void OnConnectionStateChanged(DSConnectionState oldState, DSConnectionState newState)
		{
			var ds = this as IDataSource;
			var dsName = ds == null ? "?" : ds.VisualName;

			LoggerManager.Info(s_log, "[{0}] New state: {1}, Old state: {2}", dsName, newState, oldState);

			ConnectionStateChanged?.Invoke(this, oldState, newState);
		}

		/// <summary>
		/// вызывает <see cref="ConnectionLost"/>.
		/// </summary>
		protected virtual void OnConnectionLost()
		{
			ConnectionLost?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// вызывает <see cref="ConnectionRestored"/>.
		/// </summary>
		protected virtual void OnConnectionRestored()
		{
			ConnectionRestored?.Invoke(this, EventArgs.Empty);
		}

		public void FireConnectionTraffic(int contentLen)
		{
			ConnectionTraffic?.Invoke(this, contentLen);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private static readonly ILogger s_log = LoggerManager.GetLogger<ConnectableHelper>();
	}
}
