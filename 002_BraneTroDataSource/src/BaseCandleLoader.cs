/*
 * Keeps a sorted list of bars for one instrument at one interval, loaded on first use from a
 * binary cache file and topped up from recent trades. GetBars returns the cached slice for the
 * requested window, may send a history request, and may register an AsyncTask to be called back as
 * more data arrives. HandleCandle and HandleCandles merge arriving bars into the list, schedule a
 * deferred file save, request the next older chunk, and feed pending tasks, clearing them once the
 * history is complete. The bar list is guarded by m_cacheLock and the task list by m_tasksLock.
 * The dates m_needDate, m_minAllowedDate and m_minRequestedDate decide when a request is sent, and
 * CheckCache must run before the bar list is touched.
 */
namespace BraneTro.DataSource
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using BraneTro.Logging;
    using BraneTro.Utils;

    #endregion

    /// <summary>
    /// Handle request candle, keep candles in memory and save/restore cache file.
    /// In thread-safe mode.
    /// </summary>
    public abstract class BaseCandleLoader
    {
        /// <summary>
        /// One static logger is shared by every loader instance, so log lines carry the data source
        /// name, security and interval to tell them apart.
        /// </summary>
        protected static readonly Microsoft.Extensions.Logging.ILogger s_log = LoggerManager.GetLogger<BaseCandleLoader>();

        // Задержка в миллисекундах
        protected int m_lazySaveTimeout = 10000;

        #region Fields

        /// <summary>
        /// The longest time, in milliseconds, that ClearTasks(true) waits on m_tasksLock for a
        /// pulse before it disposes the pending tasks.
        /// </summary>
        private const int WaitBeforeClear = 4000;
        /// <summary>
        /// Chooses the path GetBars takes when connected: true runs the full reset (record endTime,
        /// clear tasks, recompute need date), false only moves the need date back to startTime.
        /// </summary>
        private readonly bool m_useCacheReset;
        /// <summary>
        /// Created on the first CheckCache from the data source folder and CacheName, and used for
        /// every later load and save.
        /// </summary>
        private BinaryCache<DataBar> m_cache;

        protected readonly SecDataHelper m_secData;
        protected readonly Interval m_interval;

        // Синхронизация доступа к m_data
        protected readonly object m_cacheLock = new object();
        /// <summary>
        /// Bars in ascending Date order, or null until CheckCache has loaded them; the insert,
        /// replace and position lookups all depend on that order.
        /// </summary>
        protected List<DataBar> m_data;

        // Количество запрошенных баров, чтобы отсечь ненужные запросы
        protected int m_lastRequestedCount;

        // Дата первого запрошенного бара
        private DateTime m_requestedStartTime;

        /// <summary>
        /// Upper limit on the bar count sent in a GetBars or HandleCandles request; follow-ups from
        /// HandleCandle may ask for up to three times this.
        /// </summary>
        protected int m_maxBarsRequested = 125;

        /// <summary>
        /// True means no history load is running; by default CheckNewRequestNeeded returns this
        /// value, so a new request goes out only when loading is idle.
        /// </summary>
        protected bool m_isStopLoading = true;

        /// <summary>
        /// Selects which connection test IsConnected applies: IsReady alone, or IsConnected
        /// together with a state other than Down.
        /// </summary>
        protected bool m_useIsReadyToCheckConnection;

        #endregion

        #region Props

        public Interval Interval { get { return m_interval; } }

        public IDataSource DataSource { get { return m_secData.DataSource; } }
        /// <summary>
        /// Gives "NULL" in log text when no data source is set, so the logging calls can still run.
        /// </summary>
        private string DataSourceName { get { return (DataSource != null) ? DataSource.Name : "NULL"; } }

        /// <summary>
        /// The fewest seconds allowed between two reset requests; GetBars suppresses a resend that
        /// comes sooner.
        /// </summary>
        protected virtual int SecondsBetweenResets { get { return 30; } }

        /// <summary>
        /// Passed to the BinaryCache constructor together with the data source's base folder.
        /// </summary>
        protected abstract string CacheName { get; }
        
        /// <summary>
        /// Used with the interval's string as the key for both LoadCached and SaveCached.
        /// </summary>
        protected abstract string WritableName { get; }

        #endregion

        #region constructor / dectructor

        /// <summary>
        /// Only stores its arguments and subscribes to AfterDisconnect; the cache file is read
        /// later, on the first CheckCache.
        /// </summary>
        protected BaseCandleLoader(SecDataHelper secData, Interval interval, bool useCacheReset)
        {
            m_useCacheReset = useCacheReset;

            m_secData = secData;
            m_interval = interval;
            
            m_secData.AfterDisconnect += OnAfterDisconnect;
        }
        #endregion

        #region data cache
        /// <summary>
        /// Can be called any number of times: it creates the cache object and loads the bars only
        /// once. Because Monitor locks are reentrant, callers that already hold m_cacheLock can
        /// call it too.
        /// </summary>
        private void CheckCache()
        {
            lock (m_cacheLock)
            {
                if (m_cache == null)
                    m_cache = new BinaryCache<DataBar> (DataSource.BaseDataFolder, CacheName);
                if (m_data != null)
                    return;

                m_data = LoadCached();

                s_log.DebugFormat("[{0}] Load {1} bars from cache for {2} ({3}). Last is {4}", DataSourceName, m_data.Count, m_secData.Security, m_interval,
                    (m_data.Count > 0) ? m_data.Last().Date : DateTime.MinValue);
                
                if (m_data.Count == 0)
                    return;

                // Sets the need date to the newest cached bar, so that the trade fill starts right
                // after the data already on disk.
                m_needDate = m_data[m_data.Count - 1].Date;
                UpdateCacheFromTrades();
            }
        }

        /// <summary>
        /// After a disconnect, fills the gap from logged trades, clears m_minRequestedDate so the
        /// next GetBars may request again, marks loading as stopped, and writes a pending deferred
        /// save at once.
        /// </summary>
        private void OnAfterDisconnect(SecDataHelper helper)
        {
            if (helper.HaveNewTrades)
                UpdateCacheFromTrades();
            m_minRequestedDate = DateTime.MinValue;
            m_isStopLoading = true;

            if (m_lazySaveNeeds) SaveToCache(false);
        }

        // После перерыва в подключении заполняем недостающие данные последними сделками из лога
        private void UpdateCacheFromTrades()
        {
            // Runs only once m_data has been loaded and leaves it in ascending order; errors are
            // logged and never reach the caller.
            lock (m_cacheLock)
            {
                if (m_data == null)
                    return;
                try
                {
                    // The window runs from the later of m_needDate and the last cached bar up to
                    // the start of tomorrow. For example, with the last bar on Monday at 15:00 and
                    // today Wednesday, the span to Thursday 00:00 is about 2.4 days, so the fill
                    // goes ahead; a span of four days or more is skipped.
                    var endTime = DateTimeUtils.Today.AddDays(1);
                    var startTime = m_needDate;
                    if (m_data.Count > 0 && m_data.Last().Date >= startTime)
                        startTime = m_data.Last().Date;
                    if ((endTime - startTime).TotalDays >= 4)
                    {
                        s_log.DebugFormat("Can't update cache from trades. startTime={0}, Security {1} ({2}).",
                            startTime, m_secData.Security, m_interval);
                        return;
                    }
                    var ticks = m_secData
                        .GetTrades(startTime, endTime)
                        .Select(t => t.ToOneTickBar())
                        .ToArray();
                    if (ticks.Length == 0) return;
                    // Every trade is first turned into a one-tick bar and then compressed into
                    // bars of this loader's interval.
                    var incBars = BarUtils.CompressTo(ticks, Interval, Interval.TICKS, 0, 0, 0, 0);
                    var newData = incBars.Cast<DataBar>().ToList();
                    // Drops cached bars at or after the first rebuilt bar. For example, if the
                    // rebuilt bars start at 10:05, cached bars for 10:05 and 10:10 are removed, so
                    // the rebuilt versions replace them without breaking the date order.
                    var firstNewDate = newData[0].Date;
                    while (m_data.Count > 0 && m_data[m_data.Count - 1].Date >= firstNewDate)
                        m_data.RemoveAt(m_data.Count - 1);
                    m_data.AddRange(newData);
                    s_log.DebugFormat("[{0}] Update cache bars from trades. Bars {1}, Security {2} ({3}). Last is {4}", DataSourceName, m_data.Count, m_secData.Security,
                        m_interval, (newData.Count > 0 ? newData[newData.Count - 1].Date : DateTime.MinValue));
                    // A deferred save, so that several fills in a row cost one disk write.
                    SaveToCache(true);
                }
                catch (OutOfMemoryException)
                {
                    s_log.WarnFormat("Out Of Memory then trying to update {0} bars cache!", m_secData.Security);
                }
                catch (Exception ex)
                {
                    s_log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Casts the data source to IConnectable, so a data source without that interface throws
        /// here.
        /// </summary>
        protected virtual bool IsReadyForLoadFromServer { get { return ((IConnectable)m_secData.DataSource).IsReady; } }

        private readonly object m_tasksLock = new object();
        /// <summary>
        /// Pending GetBars callbacks waiting for requested bars to arrive; add to or clear this
        /// list only while holding m_tasksLock.
        /// </summary>
        protected readonly List<AsyncTask> m_tasks = new List<AsyncTask>();

        /// <summary>
        /// With wait set and tasks pending, it first waits up to WaitBeforeClear ms. It then
        /// disposes every task, which nulls its handler so it makes no more callbacks, empties the
        /// list, marks loading stopped and pulses any waiters.
        /// </summary>
        private void ClearTasks(bool wait)
        {
          int count;
          lock (m_tasksLock)
          {
            if (wait && m_tasks.Count > 0)
            {
              s_log.DebugFormat("[{0}] Wait to clear {3} tasks for {1}:{2}.", DataSourceName, m_secData.Security, m_interval, m_tasks.Count);
              // Monitor.Wait gives up m_tasksLock while waiting. It returns on a PulseAll from
              // another ClearTasks call or when the timeout expires.
              Monitor.Wait(m_tasksLock, WaitBeforeClear);
            }
            m_isStopLoading = true;
            count = m_tasks.Count;
            m_tasks.ForEach(t => t.Dispose());
            m_tasks.Clear();
            Monitor.PulseAll(m_tasksLock);
          }
          s_log.DebugFormat("[{0}] {3} tasks for {1}:{2} was cleared.", DataSourceName, m_secData.Security, m_interval, count);
        }

        /// <summary>
        /// The time of the last reset request, compared with SecondsBetweenResets to throttle
        /// resets in GetBars.
        /// </summary>
        protected DateTime m_lastReset = DateTimeUtils.Today;
        /// <summary>
        /// The oldest date the loaded history should reach; backward paging keeps requesting until
        /// arriving bars get to it.
        /// </summary>
        protected DateTime m_needDate = DateTimeUtils.Now;
        /// <summary>
        /// The oldest date the server can supply, set from the first cached bar once the server
        /// reports its end; SetNeedDate never goes below it.
        /// </summary>
        protected DateTime m_minAllowedDate = DateTime.MinValue;
        /// <summary>
        /// The end date already covered by a reset request; the tail branch of GetBars requests
        /// only when endTime is later than this.
        /// </summary>
        protected DateTime m_minRequestedDate = DateTime.MinValue;

        // Загрузить кэшированные значения
        private List<DataBar> LoadCached()
        {
            // Tries the version-2 format first; a null result makes it read the file again with
            // the older record layout.
            var alist = m_cache.LoadCached(WritableName, m_interval.ToString(), 2);
            if (alist == null)
            {
                s_log.DebugFormat("Try to load cache in the old format for {0}:{1}", m_secData.Security, m_interval);
                // Each old record is a tick count followed by seven doubles; the second open is
                // stored as PotensialOpen, and the second high and low go to the constructor.
                alist = m_cache.LoadCached(WritableName, m_interval.ToString(), (BinaryReader stream, List<DataBar> list, int sVersion) =>
                {
                    var ticks = stream.ReadInt64();
                    var open = stream.ReadDouble();
                    var high = stream.ReadDouble();
                    var low = stream.ReadDouble();
                    var close = stream.ReadDouble();
                    var open2 = stream.ReadDouble();
                    var high2 = stream.ReadDouble();
                    var low2 = stream.ReadDouble();
                    var item = new DataBar (new DateTime(ticks), open, high, low, close, high2, low2) { PotensialOpen = open2 };
                    list.Add(item);
                }, -1);
            }

            // Every bar that comes from disk is marked read-only.
            alist.ForEach(bar => bar.IsReadonly = true);

            return alist;
        }
        /// <summary>
        /// Set to the current time at the end of each HandleCandles call.
        /// </summary>
        protected DateTime m_lastPacketTime = DateTime.Now;

        /// <summary>
        /// Volatile because the background save worker reads it on another thread; it is true from
        /// the moment a deferred save is scheduled until that save starts writing.
        /// </summary>
        private volatile bool m_lazySaveNeeds;
        /// <summary>
        /// Does nothing under test. An immediate save writes now; a lazy save queues one
        /// long-running work item that sleeps m_lazySaveTimeout ms and then writes, and further
        /// lazy calls return at once while that item is pending.
        /// </summary>
        private void SaveToCache(bool lazySave)
        {
            if (TestHistoryStorage.IsTesting) return;
            if (!lazySave)              
            {
                SaveToCacheReal();
                return;
            }
            if (m_lazySaveNeeds)
                return;
            m_lazySaveNeeds = true;
            AppUtils.QueueUserWorkItem(() =>
            {
                Thread.Sleep(m_lazySaveTimeout);
                if (!m_lazySaveNeeds)
                    return;

                m_lazySaveNeeds = false;
                SaveToCacheReal();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Removes the bars dated at or after dateReload and resets the date limits. If bars
        /// remain, m_minRequestedDate becomes the last kept date, so a later GetBars with a newer
        /// endTime requests the tail again. For example, reloading from Tuesday keeps bars up to
        /// Monday 23:55.
        /// </summary>
        public virtual void ClearCache(DateTime dateReload)
        {
            lock (m_cacheLock)
            {
                CheckCache();
                m_lastReset = DateTimeUtils.Today;
                m_minAllowedDate = DateTime.MinValue;
                m_minRequestedDate = DateTime.MinValue;
                m_data.RemoveAll(b => b.Date >= dateReload);
                if (m_data.Count > 0)
                {
                    m_minRequestedDate = m_data.Last().Date;
                }
                s_log.DebugFormat("[{0}] Clear cache for {1} interval {2} reloadDate={3}", DataSourceName, m_secData.Security, m_interval, dateReload);
            }
            // Called after m_cacheLock is released, so m_tasksLock is not taken while the cache
            // lock is held here.
            ClearTasks(false);
        }

        /// <summary>
        /// Called when the server reports the end of its history; needs at least one bar. The
        /// oldest bar becomes the lower limit and the need date moves to the newest bar.
        /// </summary>
        protected virtual void UpdateMinAllowedDate()
        {
            m_minAllowedDate = m_data[0].Date;
            m_needDate = m_data[m_data.Count - 1].Date;
            s_log.DebugFormat("[{0}] Set min date {1} for {2} interval {3}", DataSourceName, m_minAllowedDate, m_secData.Security, m_interval);
        }

        /// <summary>
        /// Clamps startTime to m_minAllowedDate. If the cache holds more than two bars and already
        /// reaches back to that date, the need date becomes the earlier of the last bar's date and
        /// three days before the second-to-last bar. For example, with bars ending Friday 17:00 and
        /// 18:00 it becomes Tuesday 17:00.
        /// </summary>
        private void SetNeedDate(DateTime startTime)
        {
            m_needDate = (startTime > m_minAllowedDate) ? startTime : m_minAllowedDate;
            if (m_data.Count > 2 && CheckNeedDate())
            {
                m_needDate = m_data[m_data.Count - 1].Date;
                var dateMinus3 = m_data[m_data.Count - 2].Date.AddDays(-3);
                if (dateMinus3 < m_needDate)
                    m_needDate = dateMinus3;
            }
            s_log.DebugFormat("[{0}] Set need-to date {1} for {2} interval {3}", DataSourceName, m_needDate, m_secData.Security, m_interval);
        }

        /// <summary>
        /// True when the oldest cached bar is at or before the need date, which means older history
        /// is already present.
        /// </summary>
        protected virtual bool CheckNeedDate()
        {
            return m_data [0].Date <= m_needDate;
        }
        #endregion
        #region Events handle

        #region OnGetBars
        // Запрос бара может прийти из разных потоков
        // но 'requestDate' всегда должна соответствовать последнему -только что- запрошенному, если 'reset'==true.
        // В противном случае, отменять запрос.
        public virtual List<IDataBar> GetBars(DateTime endTime/*requestable*/, DateTime startTime, Interval preferredInterval, List<IDataBar> oldBars, NetBarsDelegate asyncLoadHandler)
        {
          // The data source must implement IConnectable, or this cast throws.
          var connectable = (IConnectable)m_secData.DataSource;

          // newRequestNeeded registers a callback task, reset asks for data from scratch, resend
          // actually sends a command, and requestCount is the requested bar count.
          var newRequestNeeded = false;
          var reset = false;
          var resend = false;
          int requestCount = 0;

          List<IDataBar> bars;

          lock (m_cacheLock)
          {
            CheckCache();

            // With an empty cache, it does a full reset request for m_maxBarsRequested bars
            // reaching back to startTime.
            if (m_data.Count == 0)
            {
              newRequestNeeded = reset = resend = true;
              requestCount = m_maxBarsRequested;
              SetNeedDate(startTime);
            }
            else if (m_data.Last().Date < endTime && m_minRequestedDate < endTime)
            {
              // The cache ends before endTime, and no earlier request covered that endTime, so
              // only the tail is requested, and only if loading is idle.
              newRequestNeeded = this.CheckNewRequestNeeded();
              reset = resend = newRequestNeeded;
              // The count comes from the gap after the last cached bar; for example, a 120-minute
              // gap with 5-minute bars asks for 24.
              requestCount = CalcRequestedCandlesCount((endTime - m_data.Last().Date).TotalMinutes);
            }
            else if (m_data[0].Date > m_minAllowedDate && m_data[0].Date > startTime)
            {
              // The cache starts after startTime and above the server's lower limit, so older
              // history is requested only when the need date does not already reach startTime.
              if (m_needDate > startTime)
              {
                resend = this.CheckNewRequestNeeded();
                if (resend)
                {
                  newRequestNeeded = true;
                  SetNeedDate(startTime);
                }
              }
            }

            // The cached slice is taken whether or not a request is sent, so the caller always
            // gets whatever is already known.
            bars = this.GetCachedBars(endTime, startTime, null);

            if (IsConnected(connectable))
            {
              if (reset)
              {
                // A reset within SecondsBetweenResets of the previous one still registers a task
                // but sends no command.
                double sinceLastReset = (DateTimeUtils.Now - m_lastReset).TotalSeconds;
                if (sinceLastReset < SecondsBetweenResets)
                  resend = false;
              }
              if (m_useCacheReset)
              {
                if (resend & reset)
                {
                  m_lastReset = DateTimeUtils.Now;
                  // Marking endTime as requested stops later calls with the same endTime from
                  // entering the tail branch again.
                  m_minRequestedDate = endTime;
                  // Releases the cache lock taken by the lock statement while ClearTasks waits, so
                  // the bar handlers can run and pulse. It is taken again in finally so the lock
                  // statement's exit stays balanced, and m_data may change during this window.
                  Monitor.Exit(m_cacheLock);
                  try
                  {
                    ClearTasks(true);
                  }
                  finally
                  {
                    Monitor.Enter(m_cacheLock);
                  }
                  SetNeedDate(startTime);
                }
              }
              else
              {
                if (m_needDate > startTime)
                  SetNeedDate(startTime);
              }
            }
          }
          var dataSourceName = DataSourceName;
          s_log.DebugFormat("[{0}.GetBars] {1}:{2}   {3}:{4}:{5}   minAllowedDate:{6}; minRequestedDate:{7}; needDate:{8}",
              dataSourceName,
              m_secData.Security, 
              m_interval, 
              newRequestNeeded, 
              resend, 
              reset,
              m_minAllowedDate, 
              m_minRequestedDate, 
              m_needDate);

          s_log.DebugFormat("[{0}.GetBars] {1}:{2}   startTime:{3}; endTime:{4}",
              dataSourceName,
              m_secData.Security,
              m_interval,
              startTime,
              endTime);
          
          // Connection is checked again, because the state may have changed since the check made
          // under the lock.
          var isConnected = IsConnected(connectable);

          if (asyncLoadHandler != null && isConnected)
          {
            lock (m_tasksLock)
            {
              // While any task is pending, every new caller registers its own task too, so it is
              // called back with bars that arrive for the running request.
              newRequestNeeded |= m_tasks.Count > 0;
              if (newRequestNeeded)
              {
                s_log.DebugFormat("[{0}.GetBars] Make new task for {1} interval {2} '{3}':'{4}'",
                    dataSourceName, m_secData.Security, m_interval, startTime, endTime);
                m_tasks.Add(new AsyncTask(startTime, endTime, preferredInterval, asyncLoadHandler));
              }
            }
          }

          if (resend && isConnected)
          {
            s_log.DebugFormat("[{0}.GetBars] Send request for '{1}' reset:{2} interval:{3}   m_needDate:{4}; endTime:{5}",
                dataSourceName, m_secData.Security, reset, m_interval, m_needDate, endTime);
            // The count never exceeds m_maxBarsRequested, whatever the gap calculation gave.
            SendHistoricDataCommand(endTime,                // requestable
                                    m_needDate,                              // Дата начала check-interval (без истории. даже если за этой датой нет данных)
                                    Math.Min(m_maxBarsRequested, requestCount), reset);
          }

          if (bars != null)
            BarUtils.CheckDataForInterval(m_interval, 0, bars);

          // When the caller wants a different interval, the cached bars are converted with
          // DsUtils.GetCompressed, using the data source as a trade source when it is one.
          if (m_interval != preferredInterval)
          {
            // Возвращаем требуемый интервал, при необходимости разбиваем
            bars = DsUtils.GetCompressed(bars, m_interval, preferredInterval, DataSource as ITradeSource);
          }

          if (bars != null)
            BarUtils.CheckDataForInterval(preferredInterval, 0, bars);

          if (oldBars != null)
            BarUtils.CheckDataForInterval(preferredInterval, 0, oldBars);

          // Trims the caller's old bars that overlap the new slice. For example, old bars ending
          // at 10:10 against a slice starting at 10:05 lose the 10:05 and 10:10 bars, so
          // CopyOldBars does not duplicate them.
          if (oldBars != null && bars != null  && oldBars.Count > 0 && bars.Count > 0)
          {
            // Remove dublicate interval
            while (oldBars.Count > 0 && oldBars.Last().Date >= bars[0].Date)
            {
              oldBars.RemoveAt(oldBars.Count - 1);
            }
          }

          // fill already prepared cache and construct bars by data from cache
          List<IDataBar> combinedBars = SecDataHelper.CopyOldBars(oldBars, bars, new List<IDataBar>());
          BarUtils.CheckDataForInterval(preferredInterval, 0, combinedBars);
          bars = combinedBars;

          return bars;
        }


        // Возвращает true, если можно отсылать запрос на получение истории
        protected virtual bool CheckNewRequestNeeded()
        {
          // Override this to allow requests while loading is still running; the default allows
          // them only when loading is idle.
          return m_isStopLoading;
        }

        protected virtual bool IsConnected(IConnectable connectable)
        {
          return m_useIsReadyToCheckConnection ? connectable.IsReady : connectable.IsConnected && connectable.ConnectionState != DSConnectionState.Down;
        }

        private List<IDataBar> GetCachedBars(DateTime endTime, DateTime startTime, List<IDataBar> bars)
        {
            return GetCachedBars(endTime, startTime, bars, m_data);
        }

        /// <summary>
        /// Drops entries in bars dated at or after startTime and then appends the cached bars dated
        /// from startTime to endTime, both ends included. If the cache is empty or startTime is not
        /// before endTime, it returns bars unchanged, or a new empty list when bars is null.
        /// </summary>
        public static List<IDataBar> GetCachedBars(DateTime endTime, DateTime startTime, List<IDataBar> bars, List<DataBar> cache)
        {
            if (bars == null)
            {
                bars = new List<IDataBar>();
            }

            if (cache.Count > 0 && startTime < endTime)
            {
                // load from cache

                int end;
                int begin = GetPositions(cache, startTime, endTime, out end);

                while (bars.Count > 0 && bars[bars.Count - 1].Date >= startTime)
                {
                    bars.RemoveAt(bars.Count - 1);
                }

                if (begin < end)
                {
                    bars.AddRange(cache.GetRange(begin, end - begin));
                }
            }

            return bars;
        }

        /// <summary>
        /// Returns the half-open index range [begin, end) of bars whose dates lie within inBegin
        /// and inEnd, both included.
        /// </summary>
        private static int GetPositions(List<DataBar> data, DateTime inBegin, DateTime inEnd, out int posEnd)
        {
            int posBegin = GetPosition(data, inBegin, false);
            posEnd = GetPosition(data, inEnd, true);
            return posBegin;
        }

        /// <summary>
        /// Needs a non-empty list in ascending order. With bars at 10:00, 10:05 and 10:10, date
        /// 10:05 gives 1 as a start and 2 as an end, 10:03 gives 1 either way, a date before the
        /// first bar gives 0, and one after the last gives Count.
        /// </summary>
        private static int GetPosition(List<DataBar> data, DateTime date, bool findLast)
        {
            int position;

            if (data[0].Date > date)
            {
                position = 0;
            }
            else if (data[data.Count - 1].Date < date)
            {
                position = data.Count;
            }
            else
            {
              if (findLast)
              {
                position = data.FindLastIndex(bar => bar.Date <= date);
                Debug.Assert(position >= 0);
                ++position;
              }
              else
              {
                position = data.FindIndex(bar => bar.Date >= date);
                Debug.Assert(position >= 0);
              }
            }

            return position;
        }

        /// <summary>
        /// Counts the bars in the gap, but when there are more than 60 it asks for only 30 percent.
        /// For example, 600 minutes of 5-minute bars is 120 bars, so it asks for 36, while 240
        /// minutes gives 48; a gap of zero or less gives zero or less.
        /// </summary>
        private int CalcRequestedCandlesCount(double minutes)
        {
          var barMinutes = m_interval.ToMinutes();
          return minutes / barMinutes > 60 ? (int) (minutes * 0.3 / barMinutes) : (int) (minutes / barMinutes);
        }

        /// <summary>
        /// This base version sends nothing; it only records the start date and count that the bar
        /// handlers use to follow up on the request.
        /// </summary>
        protected virtual void SendHistoricDataCommand(DateTime dateTo, DateTime dateFrom, int count, bool reset)
        {
            // HandleCandle and HandleCandles send a follow-up only when its end date is later than
            // this value.
            m_requestedStartTime = dateFrom; // Для отсечки повторных запросов
            // Reduced by one for each bar in HandleCandle and by the batch size in HandleCandles;
            // a batch is treated as finished when it reaches zero.
            m_lastRequestedCount = count;

            s_log.DebugFormat("[{0}] Try to send bars request for {1} from={2} to={3} count={4} reset={5}", DataSourceName, m_secData.Security, dateFrom, dateTo, count, reset);
        }

        #endregion OnGetBars
        /// <summary>
        /// Merges one bar into the sorted cache. Once the requested batch is complete, it may
        /// request older bars, schedules a save, and passes the new bars to the pending tasks.
        /// </summary>
        public void HandleCandle(DataBar bar, bool last, bool fixMicexData, bool sendNewRequests)
        {
            // Checked without the lock; CheckCache takes m_cacheLock itself and loads only once.
            if (m_data == null)
                CheckCache();

            Contract.Assert(m_data != null);

            bool replaced = false;
            lock (m_cacheLock)
            {
              // A bar rejected by CheckIgnore is not stored but still counts toward the batch and
              // still lets the tasks run.
              bool ignore = fixMicexData && this.CheckIgnore(bar);
              if (!ignore)
              {
                int count = m_data.Count;
                if (count == 0 || m_data[count - 1].Date < bar.Date)
                {
                  // Добавляем последний бар в конец
                  m_data.Add(bar);
                }
                else if (m_data[count - 1].Date == bar.Date)
                {
                  // Последний бар может обновляться сервером
                  m_data[count - 1] = bar;
                }
                else
                {
                  // Добавляем повторный бар или меняем на последнем месте
                  int inserted = 0;
                  // Since bar.Date is earlier than the last cached date here, the scan stops
                  // before count, so the index below is always valid.
                  while (inserted < count && m_data[inserted].Date < bar.Date)
                    ++inserted;
                  if (m_data[inserted].Date == bar.Date)
                  {
                    m_data[inserted] = bar;
                    replaced = true;
                  }
                  else
                    m_data.Insert(inserted, bar);
                }
              }

              // Zero or less means this bar has reached the need date, so the backward load is
              // complete.
              var minutes = (bar.Date - m_needDate).TotalMinutes;
              bool cacheFilled = minutes <= 0;

              // Until the counter reaches zero or the caller marks the last bar, the method
              // returns here. Once the counter is below zero, only the last flag ends a batch.
              if (--m_lastRequestedCount != 0 && !last) // Если конец запрошенного диапазона, то последний бар получен
                return;

              if (sendNewRequests && !cacheFilled)
              {
                var newCount = CalcRequestedCandlesCount(minutes);
                // A replaced bar makes the follow-up end at the oldest cached bar; otherwise it
                // ends at this bar's date.
                var requestableEndTime = replaced ? m_data[0].Date : bar.Date;
                // The follow-up is sent from a work item, so the handler does not block on it
                // while holding the cache lock.
                if (m_requestedStartTime < requestableEndTime)
                  AppUtils.QueueUserWorkItem(() => SendHistoricDataCommand(requestableEndTime, m_requestedStartTime, Math.Min(m_maxBarsRequested*3, newCount), false), TaskCreationOptions.LongRunning);
              }
              
              var handleBars = m_data; // по умолчанию, обрабатываем накопленные данные
              if (!ignore)
              {
                // With follow-up requests on, tasks see only the bars from this bar's date up to
                // the newest bar instead of the whole cache.
                if (sendNewRequests)
                {
                  int end;
                  int begin = GetPositions (m_data, bar.Date, m_data[m_data.Count - 1].Date, out end);
                  handleBars = m_data.GetRange (begin, end - begin);
                  // обрабатываем только последний бар
                }

                SaveToCache(true); // Отложенная запись кэша
              }

              List<AsyncTask> tasks;
              lock (m_tasksLock)
              {
                tasks = m_tasks.ToList();
              }

              s_log.DebugFormat("HandleCandle for {2} interval {3} count={0} from={1} tasks={4} end={5}", handleBars.Count, bar.Date, m_secData.Security, m_interval, tasks.Count, cacheFilled);

              // A task returns true once its whole window has been delivered, or once it has been
              // disposed. An ignored bar on an empty cache leaves the tasks nothing to look at.
              List<AsyncTask> completed = tasks.Where(task => handleBars.Count > 0 && task.HandleCandles(this, handleBars)).ToList();

              // Completed tasks are detached only on this path; without follow-up requests they
              // stay registered until ClearTasks.
              if(sendNewRequests)
              {
                RemoveCompletedTasks(completed);
              }
              
              if (cacheFilled)
              {
                // Once the history reaches the need date, no further data is expected, so all
                // pending tasks are cleared.
                ClearTasks(false);
              }

              // Pauses 300 ms before m_cacheLock is released, so every HandleCandle call takes at
              // least that long.
              Thread.Sleep(300);
            }
        }

        // Обрабатываем только полные пакеты 'сводных' баров
        public void HandleCandles(List<DataBar> inputBars, bool hasMoreData, bool endIsReached, bool supportDateTo, bool noMoreRequests = false)
        {
            if (m_data == null)
                CheckCache();

            Contract.Assert(m_data != null);

            // Merges a whole server batch, assumed to be in ascending order. Unless told to stop,
            // it asks for the next older chunk, passes the batch to pending tasks, and clears them
            // when the server reports its end or loading stops.
            int count = inputBars.Count;

            string msg = $"Handle {count} candles for {m_secData.Security} interval {m_interval} hasMoreData={hasMoreData} endIsReached={endIsReached}";
            if (count > 0)
            {
                msg += $" begin={inputBars[0].Date} end={inputBars[count - 1].Date}";
            }

            LoggerManager.Debug(s_log, msg);

            bool neededData = count > 0;
            bool redundantData = false;
            lock (m_cacheLock)
            {
                if (neededData)
                {
                    // An empty cache takes the batch as it is, relying on the server's ascending
                    // order.
                    if (m_data.Count == 0)
                    {
                        m_data.AddRange(inputBars);
                    }
                    else
                    {
                        // remove previous versions of the received bars
                        var firstIndexDateTime = inputBars[0].Date;
                        var lastIndexDateTime = inputBars[count - 1].Date;
                        int lastForRemove;
                        // Removes the cached bars inside the batch's date span and inserts the
                        // batch at that index. For example, a cache of 10:00 to 10:20 in 5-minute
                        // steps and a batch from 10:05 to 10:10 removes indexes 1 and 2 and
                        // inserts there; with no overlap it only inserts, at the first bar dated
                        // from the batch start.
                        int firstForRemove = GetPositions(m_data, firstIndexDateTime, lastIndexDateTime, out lastForRemove);
                        if (lastForRemove - firstForRemove > 0)
                        {
                            m_data.RemoveRange(firstForRemove, lastForRemove - firstForRemove);
                            // Records that the batch overlapped bars already cached, which affects
                            // where the next request ends.
                            redundantData = true;
                        }
                        m_data.InsertRange(firstForRemove, inputBars);
                    }
                    SaveToCache(true); // Отложенная запись кэша
                    m_lastRequestedCount -= count;
                }
            }

            if (!noMoreRequests)
            {
                // Paging continues while the server has more data, has not reached its end, and
                // the batch is empty or still newer than the need date; an empty batch counts as a
                // 1000-minute gap. Otherwise loading is marked stopped.
                if (!endIsReached && hasMoreData && (!neededData || inputBars[0].Date > m_needDate))
                {
                    double minutes = neededData ? (inputBars[0].Date - m_needDate).TotalMinutes : 1000;
                    int requestCount = CalcRequestedCandlesCount(minutes);
                    if (IsReadyForLoadFromServer)
                    {
                        if (m_data.Count > 0 && requestCount > 0)
                        {
                            var requestableEndDate = m_data[0].Date;
                            // The next request normally ends at the batch's first bar; it ends at
                            // the oldest cached bar only when the batch overlapped the cache and
                            // the server supports an end date.
                            if (neededData && (!redundantData || !supportDateTo))
                                requestableEndDate = inputBars[0].Date;

                            var requestableEndTime = requestableEndDate.Add(-Interval.Shift); // Мы не можем относительно реального таймфрейма указать дату единственно правильным образом, ввиду отсутствия точного знания ситуации на рынке. И хотя мы не можем заказать определённый бар, мы устанавливаем age, делая ближе/раньше. Игнорирование дефекта age на 1 или даже 10 мин на нескольких барах погоды не делает. А дальше мы обнаружим дефект и закажем точный.
                            // Мы же смещаем всегда ближе/дальше, чтобы периодически не неработало почти на ровном месте.
                            if (m_requestedStartTime < requestableEndTime)
                                SendHistoricDataCommand(requestableEndTime, m_requestedStartTime, Math.Min(m_maxBarsRequested, requestCount), false);
                        }
                    }
                }
                else
                    m_isStopLoading = true;
            }

            if (neededData)
            {
                List<AsyncTask> tasks;
                lock (m_tasksLock)
                {
                    tasks = m_tasks.ToList();
                }
                
                // Tasks use this batch only to decide whether it touches their window; the bars
                // they deliver come from the whole cache.
                List<AsyncTask> completed = tasks.Where(task => task.HandleCandles(this, inputBars)).ToList();
                RemoveCompletedTasks(completed);
            }

            // Сессия закончилась?
            if (endIsReached || m_isStopLoading)
            {
                // The end of the server's history, or stopped loading, ends all pending tasks and
                // schedules a save.
                ClearTasks(false);
                SaveToCache(true);
            }
            lock (m_cacheLock)
            {
                // Once the server reports its end, the oldest cached bar becomes the lower limit
                // for later requests.
                if (endIsReached && m_data.Count > 0)
                {
                    UpdateMinAllowedDate();
                }
            }

            m_lastPacketTime = DateTimeUtils.Now;
        }

        /// <summary>
        /// Detaches tasks from m_tasks under m_tasksLock and logs each one; disposing a task is left
        /// to ClearTasks.
        /// </summary>
        private void RemoveCompletedTasks(List<AsyncTask> completed)
        {
          lock (m_tasksLock)
            completed.ForEach(task =>
            {
              m_tasks.Remove(task);
              s_log.DebugFormat("Detach loading task {3}: {0}-{1} {2}", task.StartTime, task.EndTime, task.PreferredInterval, m_secData.Security);
            });
        }
        #endregion

        protected bool CheckIgnore(DataBar bar)
        {
            // Если таймфрейим дневной и больше, нет смысла давать подробные данные внутри интервала
            double minutes = m_interval.ToMinutes();
            // Only intervals shorter than one day can be ignored, and then only when
            // DsUtils.CheckMicexSession accepts the bar's date.
            return minutes < 24*60 && DsUtils.CheckMicexSession(bar.Date);
        }
        #region SavetoCache

        /// <summary>
        /// Writes the whole cache in the version-2 format while holding m_cacheLock, so bars cannot
        /// be merged in during the write.
        /// </summary>
        private void SaveToCacheReal()
        {
            lock (m_cacheLock)
            {
                m_cache.SaveCached(WritableName, m_interval.ToString(), m_data, 2, null);
            }
            s_log.DebugFormat("[{0}] Save cache bars. Bars {1}, Security {2} ({3}). Last is {4}", DataSourceName, m_data.Count, m_secData.Security,
                m_interval, ((m_data.Count > 0) ? m_data[m_data.Count - 1].Date : DateTime.MinValue));
        }

        #endregion

        #region AsyncTask
        /// <summary>
        /// One pending GetBars callback for the window from StartTime to EndTime at
        /// PreferredInterval; Dispose and the finalizer null the handler so it is not called again.
        /// </summary>
        protected class AsyncTask : IDisposable
        {
        private NetBarsDelegate m_handler;

        public AsyncTask(DateTime startTime, DateTime endTime, Interval preferredInterval, NetBarsDelegate handler)
        {
            StartTime = startTime;
            EndTime = endTime;
            PreferredInterval = preferredInterval;

            m_handler = handler;
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public Interval PreferredInterval { get; }

        /// <summary>
        /// Does nothing unless the arriving bars touch the window. If they do, it copies the window
        /// from the full cache, converts it if needed and calls the handler, returning true when
        /// the handler is null or the bars reach from StartTime to at least EndTime once the last
        /// bar's date is advanced by PreferredInterval.Shift.
        /// </summary>
        public bool HandleCandles(BaseCandleLoader loader, List<DataBar> inputBars)
        {
            int end;
            int begin;
            lock (loader.m_cacheLock)
            {
                // The incoming list must be non-empty, because GetPosition reads its first
                // element; both callers pass a list with at least one bar.
                begin = GetPositions(inputBars, StartTime, EndTime, out end);
            }

            bool success = false;

            if (end - begin > 0)
            {
                bool needConversion = loader.Interval != PreferredInterval;
                // это с точностью до одного бара
                List<IDataBar> bars;
                lock (loader.m_cacheLock)
                {
                    int cacheEnd, cacheBegin = GetPositions(loader.m_data, StartTime, EndTime, out cacheEnd);
                    bars = new List<IDataBar>(loader.m_data.GetRange(cacheBegin, cacheEnd - cacheBegin));
                }

                if (needConversion)
                {
                    var tradeSource = loader.DataSource as ITradeSource;
                    var now = ((IConnectable)loader.DataSource).ServerTime;
                    if (now != DateTime.MinValue)
                    {
                        var barsCounts = bars.Count;
                        // Before conversion, bars dated after the server's current time, aligned
                        // to the preferred interval, are dropped; a server time of
                        // DateTime.MinValue skips this step.
                        var alignedNow = PreferredInterval.AlignDate(now);
                        // remove all bars which newer then now
                        bars = bars.Where(b => alignedNow >= b.Date).ToList();
                        if (bars.Count != barsCounts)
                            s_log.WarnFormat("[{0}] Remove {1} ({2}) bars for server time {3} for {4}", loader.DataSourceName, barsCounts - bars.Count, PreferredInterval, now, loader.m_secData.Security);
                    }
                    bars = DsUtils.GetCompressed(bars, loader.Interval, PreferredInterval, tradeSource);
                }

                if (bars.Count > 0)
                {
                    m_handler?.Invoke(loader.m_secData, bars);
                    // A null handler means the task was disposed, so it is reported as complete
                    // and can be detached.
                    success = m_handler == null;
                    success |= (bars.Count > 0 && bars[0].Date <= StartTime && bars[bars.Count - 1].Date.Add(PreferredInterval.Shift) >= EndTime);
                }
            }

            return success;
        }

        /// <summary>
        /// The finalizer and Dispose both only null the handler; SuppressFinalize skips the
        /// finalizer once Dispose has run.
        /// </summary>
        ~AsyncTask()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
        void Dispose(bool andManaged)
        {
          m_handler = null;
        }
      }
      #endregion

    }
}
