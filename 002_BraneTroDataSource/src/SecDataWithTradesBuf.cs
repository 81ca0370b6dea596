/*
 * Buffers live trades and publishes them in batches no more often than once per timeout, so
 * subscribers get fewer, larger updates. Trades are appended under one lock. EndBlockTrades takes
 * the whole buffer once the stopwatch has run past the timeout; otherwise it schedules one delayed
 * background retry, so a pending buffer is still published later. Publishing runs under a second
 * lock taken before the first is released, so batches reach FireTradesUpdated one at a time and in
 * the order they were taken, while new trades can already be buffered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Таймер, подгрузка и самостоятельное обновление тиков.
    /// </summary>
    public class SecDataWithTradesBuf : SecDataHelper
    {
        private bool m_taskIsStarted;
        /// <summary>
        /// The default of 200 ms applies when the constructor without a timeout is used.
        /// </summary>
        private readonly int m_millisecondsTimeout = 200;
        /// <summary>
        /// Trades received since the last published batch; guarded by m_locker.
        /// </summary>
        private readonly List<ITrade> m_newTrades = new();
        private readonly Stopwatch m_timer = new();
        private readonly object m_locker = new();
        /// <summary>
        /// Held only while a batch is being published, which keeps publishers serialized.
        /// </summary>
        private readonly object m_publishLocker = new();

        protected SecDataWithTradesBuf(IDataSource dataSource, SecurityHelper security, ITradeInfoCache allTradesCache) :
            base(dataSource, security, allTradesCache)
        {
            // The stopwatch starts at construction, so the first batch can go out once the timeout
            // has passed since then.
            m_timer.Start();
        }

        protected SecDataWithTradesBuf(IDataSource dataSource, SecurityHelper security, ITradeInfoCache allTradesCache,
            int millisecondsTimeout) : this(dataSource, security, allTradesCache)
        {
            m_millisecondsTimeout = millisecondsTimeout;
        }

        /// <summary>
        /// Добавление тиков в реальном времени.
        /// </summary>
        public void AddNewTrades(IEnumerable<ITrade> trades, bool isEndOfBlock)
        {
            // The lock is reentrant, so AddBlockTrade taking it again inside is fine, and the
            // whole sequence lands in the buffer without interleaving with another caller.
            lock (m_locker)
            {
                trades.ForEachToArray(AddBlockTrade);
            }
            if (isEndOfBlock)
                EndBlockTrades();
        }

        /// <summary>
        /// Пакетное добавление тиков в однопотоке.
        /// </summary>
        public void AddBlockTrade(ITrade trade)
        {
            // Records the date of the first trade only once, while the base field still holds
            // DateTime.MaxValue.
            if (m_firstTradeDateOfSubscription == DateTime.MaxValue)
                m_firstTradeDateOfSubscription = trade.Date;

            // Набираем тики для одного таймфрейма.
            lock (m_locker)
            {
                m_newTrades.Add(trade);
            }
        }

        /// <summary>
        /// Обработка тиков по таймеру
        /// </summary>
        public void EndBlockTrades()
        {
            IList<ITrade> updatedTrades = null;
            Monitor.Enter(m_locker);
            try
            {
                // Если количество тиков равно нулю, то обработку производить
                // не надо.
                if (m_newTrades.Count != 0)
                {
                    // Если таймер еще не дотикал, то обработку тиков пропускаем.
                    if (m_timer.ElapsedMilliseconds >= m_millisecondsTimeout)
                    {
                        // Example: with a 200 ms timeout and 50 ms elapsed, nothing is taken; a
                        // background item sleeps 200 ms and calls this method again, which then
                        // finds the stopwatch past the limit and restarts it here.
                        m_timer.Reset();
                        m_timer.Start();
                        // Copying to an array and clearing hands the batch over, so later
                        // additions go into an empty buffer.
                        updatedTrades = m_newTrades.ToArray();
                        m_newTrades.Clear();
                    }
                    // Иначе стартуем задачу на таймер.
                    if (updatedTrades == null && !m_taskIsStarted)
                    {
                        // The flag stops a second delayed retry from being queued while one is
                        // already waiting.
                        m_taskIsStarted = true;
                        AppUtils.QueueUserWorkItem(() =>
                        {
                            Thread.Sleep(m_millisecondsTimeout);
                            m_taskIsStarted = false;
                            EndBlockTrades();
                        }, TaskCreationOptions.LongRunning);
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.LoggerManager.Error(s_log, exception);
            }

            if (updatedTrades == null)
            {
                Monitor.Exit(m_locker);
                return;
            }

            // Taking the publish lock before releasing the buffer lock keeps a later batch from
            // overtaking an earlier one.
            Monitor.Enter(m_publishLocker);
            Monitor.Exit(m_locker);

            try
            {
                FireTradesUpdated(updatedTrades);
            }
            catch (Exception exception)
            {
                // Under test the error is rethrown so it surfaces; otherwise it is only logged. In
                // both cases the publish lock is released in finally.
                if (TestHistoryStorage.IsTesting)
                    throw;
                Logging.LoggerManager.Error(s_log, exception);
            }
            finally
            {
                Monitor.Exit(m_publishLocker);
            }
        }
    }
}
