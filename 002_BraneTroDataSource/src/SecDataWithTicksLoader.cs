/*
 * Builds candles for second-based and coarser intervals from ticks, keeping one candle loader per
 * interval, and leaves finer intervals to the base class. GetBars routes each request by the
 * interval base. GetLoader maps an arbitrary interval onto one of the supported values and creates
 * loaders lazily under a lock, so every supported interval shares one loader across calls.
 * ClearTempData clears the base class's temporary data and then the matching loader's cache for a
 * date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Подгрузка 1м свечек из тиков
    /// </summary>
    public class SecDataWithTicksLoader : SecDataWithTradesBuf
    {
        /// <summary>
        /// Name handed to every loader, formed from the data source name plus "Cache".
        /// </summary>
        protected readonly string m_cacheName;
        /// <summary>
        /// Loaders are keyed by the rounded interval, so a request for 45 and a request for 15 with
        /// the same base use the same loader.
        /// </summary>
        private readonly Dictionary<Interval, BaseCandleLoader> m_dataCache = new();
        /// <summary>
        /// These values are checked in descending order when rounding, so the largest divisor wins.
        /// </summary>
        private readonly int[] m_validIntervals = { 1, 5, 15, 30, 60 };
        private readonly object m_loaderLocker = new();

        public SecDataWithTicksLoader(IDataSource dataSource, SecurityHelper security, ITradeInfoCache allTradesCache, int millisecondsTimeout) :
            base(dataSource, security, allTradesCache, millisecondsTimeout)
        {
            m_cacheName = dataSource.Name + "Cache";
        }

        private BaseCandleLoader GetLoader(Interval interval)
        {
            // NOTE: 
            // Если плейзы дают не каноническое получение свечей пятиминуток,
            // то делаем вид, что плагин выполнил требование отдать не каноническую 3х минутку.

            int intervalValue = interval.Value;
            // Example: 45 is not listed; 60 and 30 do not divide it but 15 does, so a 15 interval
            // with the same base is used. 3 falls through to 1, and because 1 divides every
            // integer a divisor is always found.
            Interval validInterval = interval;
            if (!m_validIntervals.Contains(intervalValue))
            {
                foreach (int value in m_validIntervals.Reverse())
                {
                    if (intervalValue % value == 0)
                    {
                        validInterval = new Interval(value, interval.Base);
                        break;
                    }
                }
            }

            // The lock makes check-then-add atomic, so two threads asking for the same interval
            // never create two loaders or hit a duplicate-key error on Add.
            lock (m_loaderLocker)
            {
                if (m_dataCache.ContainsKey(validInterval))
                    return m_dataCache[validInterval];
                var candleLoader = MakeCandleLoader(validInterval);
                m_dataCache.Add(validInterval, candleLoader);
                return candleLoader;
            }
        }

        /// <summary>
        /// Override point for subclasses that need another loader type; it is called only once per
        /// rounded interval, inside the lock.
        /// </summary>
        protected virtual BaseCandleLoader MakeCandleLoader(Interval interval)
        {
            return new TicksCandleLoader(m_cacheName, this, interval);
        }

        public override void ClearTempData(Interval interval, DateTime dateReload)
        {
            base.ClearTempData(interval, dateReload);

            // GetLoader creates a loader if none exists yet, so clearing an interval that was
            // never used still succeeds.
            BaseCandleLoader loader = GetLoader(interval);
            loader.ClearCache(dateReload);
        }

        public override List<IDataBar> GetBars(List<IDataBar> oldBars, DateTime startTime, DateTime endTime,
            Interval preferredInterval, int maxBarsCount, NetBarsDelegate asyncLoadHandler)
        {
            // Only intervals whose base is seconds or coarser go through the tick loader. Anything
            // finer goes to the base class, which also receives maxBarsCount; the tick path does
            // not use that value.
            if (preferredInterval.Base.IsSecondsOrMore())
            {
                return GetCachedBarsFromTicks(oldBars, startTime, endTime, preferredInterval, asyncLoadHandler);
            }

            return base.GetBars(oldBars, startTime, endTime, preferredInterval, maxBarsCount, asyncLoadHandler);
        }

        private List<IDataBar> GetCachedBarsFromTicks(List<IDataBar> bars, DateTime startTime, DateTime endTime, Interval preferredInterval, NetBarsDelegate asyncLoadHandler)
        {
            LoggerManager.Debug(s_log, "GetCachedBarsFromTicks for {0} interval={1} from={2} to {3}", Security.Id, preferredInterval, startTime, endTime);

            BaseCandleLoader loader = GetLoader(preferredInterval);
            // The loader receives the old bars and the async handler. It may return null, which is
            // logged and passed to the caller unchanged.
            List<IDataBar> ticksBars = loader.GetBars(endTime, startTime, preferredInterval, bars, asyncLoadHandler);
            
            if (ticksBars == null)
                LoggerManager.Debug(s_log, "GetCachedBarsFromTicks returns null for {0} interval={1}", Security.Id, preferredInterval);
            else
                LoggerManager.Debug(s_log, "GetCachedBarsFromTicks end for {0} interval={1} from={2} to {3}. bars={4}", Security.Id, preferredInterval, startTime, endTime, ticksBars.Count);

            return ticksBars;

        }
    }
}
