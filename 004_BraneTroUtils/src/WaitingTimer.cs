/*
 * Wraps a timer from TimerFactory so that a tick arriving while the previous ProcessUpdate pass is
 * still running is dropped rather than overlapping it. The m_isUpdating flag, guarded by
 * m_lockerUpdating, marks a pass in progress. Wait blocks on the same lock until that pass pulses
 * it, which lets shutdown code allow the current update to finish.
 */
using System;
using System.Threading;
using System.Timers;
using BraneTro.Utils.Profiling;

namespace BraneTro.Utils
{
    /// <summary>
    /// Таймер с ожиданием окончания обработки метода ProcessUpdate
    /// </summary>
    public sealed class WaitingTimer
    {
        #region Event
        /// <summary>
        /// Метод обновления (интейрвала)
        /// </summary>
        public event Action ProcessUpdate;
        #endregion

        #region Locks
        /// <summary>
        /// Guards m_isUpdating and also serves as the monitor that Wait sleeps on and that the end
        /// of each pass pulses.
        /// </summary>
        private readonly object m_lockerUpdating = new object();
        #endregion

        #region Fields
        private bool m_isUpdating;
        private readonly ITimerProfiler m_timer;
        #endregion
        #region Private functions
        /// <summary>
        /// Метод обработки таймера - вызывает ProcessUpdate или возвращает управление
        /// в зависимости от завевершения предыдущей обработки
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            lock (m_lockerUpdating)
            {
                // A tick that arrives during a running pass returns at once and is not queued, so
                // that interval is skipped.
                if (m_isUpdating)
                {
                    return;
                }
                // Set under the same lock as the test, so a second tick cannot pass the test too.
                m_isUpdating = true;
            }

            try
            {
                // If a handler throws, the finally block still runs, so the flag is cleared and
                // waiters are released before the exception propagates to the timer.
                ProcessUpdate?.Invoke();
            }
            finally
            {
                lock (m_lockerUpdating)
                {
                    m_isUpdating = false;
                    // Wakes any thread blocked in Wait.
                    Monitor.PulseAll(m_lockerUpdating);
                }
            }
        }
        #endregion

        #region External interface
        /// <summary>
        /// Создает таймер с определенным интервалом
        /// </summary>
        /// <param name="intervalMs">Интервал в мс</param>
        public WaitingTimer(double intervalMs)
        {
            m_timer = TimerFactory.CreateTimer(intervalMs);
            m_timer.Elapsed += TimerOnElapsed;
        }

        /// <summary>
        /// Интервал таймера
        /// </summary>
        public double Interval
        {
            get { return m_timer.Interval; }
            set { m_timer.Interval = value; }
        }

        /// <summary>
        /// Запустить таймер
        /// </summary>
        public void Start()
        {
            m_timer.Start();
        }

        /// <summary>
        /// Остановить таймер
        /// </summary>
        public void Stop()
        {
            m_timer.Stop();
        }

        /// <summary>
        /// Ожидание окончания обработки метода ProcessUpdate
        /// для более корректного завершения перед закрытием приложения
        /// </summary>
        public void Wait()
        {
            lock (m_lockerUpdating)
            {
                // Returns at once when no pass is running; otherwise it waits for the pulse or
                // 10000 ms, whichever comes first. It does not stop the timer, so a later tick can
                // start a new pass after it returns.
                if (m_isUpdating)
                    Monitor.Wait(m_lockerUpdating, 10000);
            }
        }
        #endregion
    }
}
