/*
 * Drives an IConnectable data source from a WeekSchedule. Start arms a threading timer that first
 * fires after 2 s and then every 15 s, but only when the schedule's master flag is on. On each
 * tick, Watcher takes the current day's window and connects or disconnects the source. Replacing
 * the schedule, or toggling its IsEnabled, stops and re-arms the timer through Refresh. Every
 * schedule change is passed on through ScheduleChanged, with the source as sender.
 */
using System;
using System.ComponentModel;
using BraneTro.Logging;
using BraneTro.Utils;
using BraneTro.Utils.Profiling;
using Microsoft.Extensions.Logging;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Расписатель.
	/// </summary>
	public class Scheduler : IDisposable
	{
		public event ScheduleChangedHandler ScheduleChanged;

		private readonly IConnectable m_cds;
		private readonly string m_dsname;
		private WeekSchedule m_schedule;

		// Таймер внутренних событий.
		private volatile IThreadingTimerProfiler m_timer;

		/// <summary>
		/// True while Watcher runs, so that a tick arriving during a slow one returns at once.
		/// </summary>
		private bool m_handling;
		private readonly object m_lock = new object();

		/// <summary>
		/// Set by Start. Until then, schedule changes never arm the timer.
		/// </summary>
		private bool m_ready;
		/// <summary>
		/// Together with m_logDisconnect, this logs the connect/disconnect conditions once per
		/// cycle. Each flag is cleared when the opposite action is taken.
		/// </summary>
		private bool m_logConnect;
		private bool m_logDisconnect;
		/// <summary>
		/// Set by Block and never cleared in this class.
		/// </summary>
		private bool m_cannotWorkOnline;

		/// <summary>
		/// Создает расписатель
		/// </summary>
		/// <param name="ds">Источник данных который расписатель контролирует.</param>
		public Scheduler(IDataSource ds)
		{
			m_schedule = new WeekSchedule();
			m_dsname = ds.VisualName;
			// Источник данных, которым расписатель занимается.
			m_cds = (IConnectable)ds;
			// Расписание для источника данных.
			UpdateSubscribe(null, m_schedule);
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Becomes true on the first timer tick, not when Start is called.
		/// </summary>
		public bool IsStarted { get; private set; }

		/// <summary>
		/// Запустить перепись.
		/// </summary>
		public void Start()
		{
			m_ready = true;
			InternalStart();
		}

		/// <summary>
		/// Returns false, and does nothing, if Start has not run, the timer already exists, or the
		/// schedule is missing or switched off.
		/// </summary>
		private bool InternalStart()
		{
			if (m_ready && m_timer == null && m_schedule != null && m_schedule.IsEnabled)
			{
				s_log.Debug("Scheduler for {0} starting", m_dsname);
				// Таймер
				m_timer = TimerFactory.CreateThreadingTimer(Watcher, null, 2000, 15 * 1000);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Stops the timer and starts it again, so a new schedule or enable flag takes effect.
		/// </summary>
		private bool Refresh()
		{
			Stop();
			return InternalStart();
		}

		/// <summary>
		/// Остановить перепись.
		/// </summary>
		public void Stop()
		{
			if (m_timer != null)
			{
				m_timer.Dispose();
				m_timer = null;
				IsStarted = false;
				s_log.Debug("Scheduler for {0} stoped", m_dsname);
			}
		}

		/// <summary>
		/// Блокировать connect/disconnect "сверх" расписания.
		/// </summary>
		public void Block()
		{
			s_log.Debug("Block scheduler for " + m_dsname);
			m_cannotWorkOnline = true;
			var sh = Schedule;
			if (sh != null)
			{
				s_log.Debug("Disable scheduler for " + m_dsname);
				sh.IsEnabled = false;
			}
			if (m_cds != null && m_cds.IsConnected)
			{
				s_log.Debug("Disconnect for " + m_dsname + " from scheduler by update mode");
				m_cds.Disconnect();
			}
		}

		/// <summary>
		/// смотритель.
		/// </summary>
		protected void Watcher(object obj)
		{
			lock (m_lock)
			{
				if (m_handling)
					return;
				m_handling = true;
			}

			if (!IsStarted)
			{
				IsStarted = true;
				s_log.Debug("Scheduler for {0} started", m_dsname);
			}
			try
			{
				// Расписание для источника данных.
				var sch = Schedule;
				if (sch != null && sch.IsEnabled)
				{
					var day = sch.Current;
					var isEnabled = day.IsEnabled;
					var ls = m_cds as ILicensedDataSource;
					// In these licence states the source is kept disconnected, even inside its
					// window.
					if (ls != null && (ls.LicenseState == LicenseState.InvalidDate ||
						ls.LicenseState == LicenseState.InvalidLogin ||
						ls.LicenseState == LicenseState.Idle ||
						ls.LicenseState == LicenseState.Undefined ||
						ls.LicenseState == LicenseState.Intruder ||
						ls.LicenseState == LicenseState.LoggedOut))
					{
						s_log.Debug("Scheduler for {0} is disabled by licenseState={1}", m_dsname, ls.LicenseState);
						isEnabled = false;
					}
					if (m_cannotWorkOnline)
					{
						s_log.Debug("Scheduler for {0} is disabled by update mode", m_dsname);
						isEnabled = false;
					}
					if (isEnabled)
					{
						// Текущее время
						var dt = GetCurrentTime();

						if (!m_logConnect)
						{
							m_logConnect = true;
							s_log.Debug("Scheduler for {0} to connect conditions:state={1} time={2} start={3} stop={4}", m_dsname, m_cds.ConnectionState, dt, day.Start, day.Stop);
						}

						if (!m_logDisconnect)
						{
							m_logDisconnect = true;
							s_log.Debug("Scheduler for {0} to disconnect conditions:state={1} time={2} start={3} stop={4}", m_dsname, m_cds.ConnectionState, dt, day.Start, day.Stop);
						}

						// Требуемое время коннекта к серверу
						// Есть два мнемонических правила: начало > конец && начало < конец
						if (day.Start < day.Stop)
						{
							//1				Начало		Конец									
							//-------------------------------------------------------------------
							//2				Начало		Конец									

							// Не подключены и внутри интервала времени
							if (!m_cds.IsConnected && day.Start < dt && dt < day.Stop)
							{
								s_log.Debug("Scheduler {0} wants to connect1:isConnected={1} state={2}", m_dsname, m_cds.IsConnected, m_cds.ConnectionState);
								m_cds.Connect();
								m_logDisconnect = false;
							}

							// Подключены и за интервалом времени
							if (m_cds.ConnectionState != DSConnectionState.Disconnect && (day.Start > dt || dt > day.Stop))
							{
								s_log.Debug("Scheduler {0} wants to disconnect1:isConnected={1} state={2}", m_dsname, m_cds.IsConnected, m_cds.ConnectionState);
								m_cds.Disconnect();
								m_logConnect = false;
							}
						}
						else
						{
							//2					Конец	Начало								
							//-------------------------------------------------------------------
							//1					Конец	Начало								

							// Не подключены и внутри интервала времени
							if (!m_cds.IsConnected && (day.Start < dt || dt < day.Stop))
							{
								s_log.Debug("Scheduler for {0} wants to connect2:isConnected={1} state={2}", m_dsname, m_cds.IsConnected, m_cds.ConnectionState);
								m_cds.Connect();
								m_logDisconnect = false;
							}

							// Подключены и за интервалом времени
							if (m_cds.ConnectionState != DSConnectionState.Disconnect && (day.Start > dt && dt > day.Stop))
							{
								s_log.Debug("Scheduler for {0} wants to disconnect2:isConnected={1} state={2}", m_dsname, m_cds.IsConnected, m_cds.ConnectionState);
								m_cds.Disconnect();
								m_logConnect = false;
							}
						}
					}
					else
					{
						// Если работа по расписанию сейчас запрещена, то отключаемся
						if (m_cds.IsReady)
						{
							s_log.Debug("Scheduler for {0} wants to disconnect3:isConnected={1} state={2}", m_dsname, m_cds.IsConnected, m_cds.ConnectionState);
							m_cds.Disconnect();
						}
					}
				}
			}
			catch (Exception ex)
			{
				s_log.Error("Cannot do scheduler action", ex);
			}
			finally
			{
				m_handling = false;
			}
		}

		protected virtual TimeSpan GetCurrentTime()
		{
			return DateTime.Now - DateTime.Today;
		}

		/// <summary>
		/// Текущее расписание.
		/// </summary>
		public WeekSchedule Schedule
		{
			get
			{
				return m_schedule;
			}
			// Moves the PropertyChanged subscription from the old schedule to the new one. Setting
			// null stops the timer for good, until a schedule is set again.
			set
			{
				UpdateSubscribe(m_schedule, value);
				m_schedule = value;
				if (m_schedule != null)
				{
					s_log.Debug("Scheduler for {0}: enabled={1} defined={2}. Nearest work={3}", m_dsname, m_schedule.IsEnabled, m_schedule.IsDefined, m_schedule.NearestState);
				}
				Refresh();
				FireSchedulerChanged(value);
			}
		}

		private void UpdateSubscribe(WeekSchedule oldSchedule, WeekSchedule newSchedule)
		{
			if (oldSchedule != null)
			{
				oldSchedule.PropertyChanged -= OnSchedulePropertyChanged;
			}
			if (newSchedule != null)
			{
				newSchedule.PropertyChanged += OnSchedulePropertyChanged;
			}
		}

		/// <summary>
		/// Only IsEnabled restarts the timer. Edits to days need no restart, because Watcher reads
		/// Schedule on every tick.
		/// </summary>
		private void OnSchedulePropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName == "IsEnabled")
			{
				if (m_schedule != null)
				{
					s_log.Debug("Scheduler for {0} change {1}. enabled={2} defined={3}. Nearest work={4}", m_dsname, args.PropertyName, m_schedule.IsEnabled, m_schedule.IsDefined, m_schedule.NearestState);
				}
				Refresh();
			}
			FireSchedulerChanged(Schedule);
		}

		private void FireSchedulerChanged(WeekSchedule schedule)
		{
			if (ScheduleChanged != null) ScheduleChanged(m_cds, schedule);
		}

		#region Logger implementation
		private static readonly ILogger s_log = LoggerManager.GetLogger<Scheduler>();
		#endregion Logger implementation
	}
}
