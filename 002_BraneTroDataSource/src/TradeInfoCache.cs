/*
 * Keeps each security's trades in memory and writes them to a disk cache with one file per
 * security and day. Each file is named by its date and starts with a header describing the
 * security. Preload puts a security's list into memory, loading the requested day from disk;
 * callers then add trades and call MarkAsModified, and FlushAndClear writes every list back.
 * SaveTrades splits a list that spans several days: each earlier day is written as its own file
 * and removed from memory, and the last day stays. Day lists read from disk go through an object
 * cache of at most fifty entries, and all state changes happen under the base class lock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using BraneTro.DataCommon.Cache;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Security header stored at the start of each day file; Store writes the layout that Restore
    /// reads for version 11 and up.
    /// </summary>
    public sealed class TradeCacheSecurityInfo : IStorable
    {
        public TradeCacheSecurityInfo()
        {
        }

        public TradeCacheSecurityInfo(IDataSourceSecurity sec)
        {
            Id = sec.Id;
            Name = sec.Name;
            FullName = sec.FullName;
            Currency = sec.Currency;
            // A missing trade place becomes empty strings, because BinaryWriter.Write throws on
            // a null string.
            TradePlaceName = sec.TradePlace?.Name ?? string.Empty;
            DSName = sec.DSName ?? string.Empty;
            LotSize = sec.LotSize;
            LotTick = sec.LotTick;
            Decimals = sec.Decimals;
            Tick = sec.Tick;
            Margin = sec.Margin;
            ActiveType = (byte)sec.ActiveType;
        }

        #region Properties

        public string Id { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }

        public string Currency { get; set; }

        public string TradePlaceName { get; set; }

        public string DSName { get; set; }

        public double LotSize { get; set; }

        public double LotTick { get; set; }

        public double Margin { get; set; }

        public int Decimals { get; set; }

        public double Tick { get; set; }

        public byte ActiveType { get; set; }

        #endregion

        #region IStorable Members

        /// <summary>
        /// Stores security info to stream
        /// </summary>
        /// <param name="stream"></param>
        public void Store(BinaryWriter stream)
        {
            stream.Write(Id);
            stream.Write(Name);
            stream.Write(FullName);
            stream.Write(Currency);
            stream.Write(TradePlaceName);
            stream.Write(DSName);
            stream.Write(LotSize);
            stream.Write(LotTick);
            stream.Write(Decimals);
            stream.Write(Tick);
            stream.Write(Margin);
            stream.Write(ActiveType);
        }

        /// <summary>
        /// Restores security info from stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="version"></param>
        public void Restore(BinaryReader stream, int version)
        {
            Id = stream.ReadString();
            Name = stream.ReadString();
            FullName = stream.ReadString();
            Currency = stream.ReadString();
            TradePlaceName = stream.ReadString();
            DSName = stream.ReadString();
            // Up to version 10 the lot size was stored as a 32-bit integer; from version 11 it is
            // a double, as Store writes it.
            if (version <= 10)
                LotSize = stream.ReadInt32();
            else
                LotSize = stream.ReadDouble();
            LotTick = stream.ReadDouble();
            Decimals = stream.ReadInt32();
            Tick = stream.ReadDouble();
            Margin = stream.ReadDouble();
            ActiveType = stream.ReadByte();
        }

        #endregion
    }

    public class TradeInfoCache : BlockSaveableCache<string, TradeInfo>, ITradeInfoCache
    {
        /// <summary>
        /// Version written into each day file; files from version 9 up carry the security header.
        /// </summary>
        public const int CurrentVersion = 11;
        public const int MinVersionWithHeader = 9;

        private static readonly ILogger s_log = LoggerManager.GetLogger<TradeInfoCache>();
        /// <summary>
        /// Security headers by security id, filled by Preload and written with each saved day; an
        /// id without an entry is saved with a null header.
        /// </summary>
        readonly IDictionary<string, TradeCacheSecurityInfo> m_secInfo = new Dictionary<string, TradeCacheSecurityInfo>();

        /// <summary>
        /// Recently loaded day lists keyed by security id and date, capped at fifty entries.
        /// </summary>
        private readonly ObjectsCache<string, List<TradeInfo>> m_tradesCache;
        /// <summary>
        /// When set, lists read from disk have repeated trade numbers removed; saving always
        /// removes them.
        /// </summary>
        private readonly bool m_checkDuplicates;
        /// <summary>
        /// Set by MarkAsModified and reset by FlushAndClear; volatile, so every read sees the
        /// latest write.
        /// </summary>
        private volatile bool m_isModified;

        public TradeInfoCache(string cacheName, string baseDataFolder, bool checkDuplicates = false)
            : base(cacheName, "MM'.'dd'.'yyyy", baseDataFolder)
        {
            m_checkDuplicates = checkDuplicates;
            m_tradesCache = new ObjectsCache<string, List<TradeInfo>>
            {
                MaxObjectsCount = 50
            };
        }

        protected override int CacheVersion => CurrentVersion;

        public void FlushAndClear(bool isClear, bool verbose = false, bool forceSave = false)
        {
            lock (m_locker)
            {
                // If nothing has changed since the last flush, nothing is written unless forceSave
                // is set.
                if (!m_isModified)
                {
                    LoggerManager.Debug(s_log, "TradeInfoCache. Trades cache isn't modified. '{0}'... {1} securities", m_cacheName, m_values.Count);
                    if (!forceSave)
                        return;
                }

                // Reset before writing; a MarkAsModified call takes the same lock, so it waits for
                // this flush to end and its mark survives.
                m_isModified = false;

                LoggerManager.Debug(s_log, "TradeInfoCache. Begin saving trades '{0}'... {1} securities. verbose={2}", m_cacheName, m_values.Count, verbose);

                foreach (var keyValuePair in m_values)
                {
                    var securityId = keyValuePair.Key;
                    var tradeInfos = keyValuePair.Value;
                    SaveTrades(securityId, tradeInfos, verbose);
                }
                // The object cache is emptied once all days are written, so later loads read the
                // files just saved.
                m_tradesCache.Clear();
                if (isClear)
                {
                    // With isClear the in-memory lists are dropped too, and the next Preload for
                    // each security loads from disk.
                    m_values.Clear();
                }

                LoggerManager.Debug(s_log, "TradeInfoCache. End saving trades '{0}'.", m_cacheName);
            }
        }

        private void SaveTrades(string securityId, List<TradeInfo> tradeInfos, bool verbose)
        {
            // Locking the list keeps other holders of the same instance from changing it while
            // days are split off.
            lock (tradeInfos)
            {
                // Each pass writes the oldest day; the loop stops once the written day was the
                // only one left, and that day stays in memory. Example: trades from Monday 10:00
                // to Tuesday 09:00 take two passes, the first writing and removing Monday, the
                // second writing Tuesday and stopping.
                while (tradeInfos.Count > 0)
                {
                    if (SaveDay(tradeInfos))
                        break;
                }

                bool SaveDay(List<TradeInfo> trades)
                {
                    // Relies on the list being in time order: the first trade gives the oldest day
                    // and the last trade the newest.
                    var firstDate = trades.First().Date.Date;
                    var lastTradeTime = trades.Last().Date;
                    var lastTradeTimeFull = lastTradeTime;
                    var tradesToSave = trades;
                    var isOneDay = firstDate == lastTradeTime.Date;
                    if (!isOneDay)
                    {
                        var count = trades.Count;
                        // For an earlier day, the stored file is loaded so its contents can be
                        // replaced by the in-memory trades of that day.
                        tradesToSave = LoadTrades(securityId, firstDate);
                        // The loaded list can be the very instance held in memory, because Preload
                        // keeps loaded lists for today without copying; editing it here would also
                        // change the list being split, so a copy is edited instead.
                        if (ReferenceEquals(tradesToSave, trades))
                        {
                            LoggerManager.Warn(s_log, $"TradeInfoCache. {securityId} contains {firstDate} trades in the main cache.");
                            tradesToSave = new List<TradeInfo>(tradesToSave);
                        }

                        // Drops the stored trades from midnight of that day on, so the day's
                        // in-memory trades replace them instead of being added twice.
                        tradesToSave.RemoveAll(trade => trade.Date >= firstDate);
                        Contract.Assert(trades.Count == count, $"Assert for {securityId}: trades.Count == count");
                        tradesToSave.AddRange(trades.Where(trade => trade.Date.Date == firstDate));
                        Contract.Assert(tradesToSave.Count > 0);
                        lastTradeTime = tradesToSave.Last().Date;
                        // The trades just queued for saving leave the in-memory list, so the next
                        // pass starts at the following day.
                        trades.RemoveAll(trade => trade.Date.Date == firstDate);
                    }

                    if (verbose)
                    {
                        LoggerManager.Debug(s_log,
                            "TradeInfoCache. Save {0} trades for {1} from {2} to {3}. Last date in cache {4}, left trades {5}",
                            tradesToSave.Count,
                            securityId, firstDate, lastTradeTime, lastTradeTimeFull, trades.Count);
                    }

                    // Removes repeated trade numbers before writing, keeping the first of each.
                    tradesToSave = CheckDuplicates(securityId, firstDate, tradesToSave);

                    m_secInfo.TryGetValue(securityId, out var secInfo);
                    // Writes the day file under the date formatted with the cache date format,
                    // with the current version and the security header.
                    m_cache.SaveCached(securityId, firstDate.ToString(m_cacheDateFormat), tradesToSave, CacheVersion, secInfo, MinVersionWithHeader);
                    // Drops the object-cache entry for that day, so a later load reads the new
                    // file.
                    m_tradesCache.Remove(GetCacheKey(securityId, firstDate));

                    // True only when the list held a single day, which ends the loop in
                    // SaveTrades.
                    return isOneDay;
                }
            }
        }

        /// <summary>
        /// Treats trades as equal when their trade numbers match; used by CheckDuplicates.
        /// </summary>
        private sealed class TradeComparer : IEqualityComparer<TradeInfo>
        {
            public bool Equals(TradeInfo x, TradeInfo y)
            {
                return x?.TradeNo == y?.TradeNo;
            }

            public int GetHashCode(TradeInfo obj)
            {
                return obj.TradeNo.GetHashCode();
            }
        }

        public List<TradeInfo> Preload(string key, DateTime date, bool checkSize, bool verbose, Security security)
        {
            lock (m_locker)
            {
                if (m_values.TryGetValue(key, out var trades))
                {
                    // For a date other than today, a held list that is empty or starts after the
                    // requested day does not cover that day, so it is dropped and the day is
                    // loaded from disk.
                    if (date != DateTimeUtils.Today)
                    {
                        if (trades.Count == 0 || trades[0].Date.Date > date.Date)
                        {
                            if (verbose && trades.Count > 0)
                            {
                                LoggerManager.Debug(s_log, "TradeInfoCache. Clear {0} trades preloaded for {1} for new trade date {2}", trades.Count, key, date);
                            }
                            trades = null;
                            m_values.Remove(key);
                        }
                    }
                }

                if (trades == null)
                {
                    // The public overload would first write out a held list; here the key is
                    // absent or was just removed, so it goes straight to the disk load.
                    trades = LoadValuesForDate(key, date);
                    if (date != DateTime.Today)
                    {
                        // For other days the loaded list is copied, so the list in m_values is not
                        // the instance kept in the object cache; for today the loaded instance
                        // itself is kept.
                        var list = new List<TradeInfo>(trades.Capacity);
                        list.AddRange(trades);
                        trades = list;
                    }

                    // In testing mode, trades later than the current simulated time are left out.
                    if (DateTimeUtils.IsTesting)
                    {
                        var now = DateTimeUtils.Now;
                        trades = trades.Where(t => t.Date < now).ToList();
                    }

                    m_values.Add(key, trades);
                    // The security header is recorded once per key, from the first Preload that
                    // passes a security.
                    if (security != null && !m_secInfo.ContainsKey(key))
                        m_secInfo.Add(key, new TradeCacheSecurityInfo(security));
                    if (verbose && trades.Count > 0)
                    {
                        LoggerManager.Debug(s_log, "TradeInfoCache. Preload {0} trades for {1} from {2} new trade date", trades.Count, key, date);
                    }
                }

                if (checkSize)
                {
                    // When the list is more than 98% full, its capacity grows to 1.2 times its
                    // size, rounded up to the next multiple of 1024. Example: 1000 trades in
                    // capacity 1010 gives (int)(1010 * 1.2 / 1024 + 1) = 2, so the capacity
                    // becomes 2048. With capacity 0 the ratio is NaN and nothing changes.
                    double count = trades.Count;
                    double capacity = trades.Capacity;
                    if (count / capacity > 0.98)
                    {
                        trades.Capacity = (int)(capacity * 1.2 / 1024 + 1) * 1024;
                    }
                }

                return trades;
            }
        }

        public List<TradeInfo> LoadValuesForDate(string securityId, DateTime date)
        {
            List<TradeInfo> trades;
            lock (m_locker)
            {
                if (m_values.TryGetValue(securityId, out trades))
                {
                    // A held list that is empty or starts before the requested day is written to
                    // disk first, so the file read below includes its trades.
                    if (trades.Count == 0 || trades[0].Date.Date < date.Date)
                    {
                        SaveTrades(securityId, trades, false);
                    }
                }
            }
            // The read happens outside the lock. A day list that is the held list itself, which
            // flushes and new trades change in place, is handed out as a copy taken under its lock.
            var loaded = LoadTrades(securityId, date);
            if (!ReferenceEquals(loaded, trades))
                return loaded;
            lock (loaded)
                return new List<TradeInfo>(loaded);
        }

        private List<TradeInfo> LoadTrades(string securityId, DateTime date)
        {
            // The key is the security id plus the short date string, matching the entry SaveDay
            // removes after writing.
            var key = GetCacheKey(securityId, date);
            var sw = new Stopwatch();
            sw.Start();
            var trades = m_tradesCache.Get(key, () =>
            {
                // The base loader reads the file and passes its header to HeaderLoader; files
                // below version 9 have no header.
                var list = LoadValuesForDate(securityId, date, HeaderLoader, CacheVersion, MinVersionWithHeader);
                if (m_checkDuplicates)
                    list = CheckDuplicates(securityId, date, list);
                return list;
            });
            sw.Stop();

            // Empty or missing results are not kept, so the next request reads the disk again;
            // loads slower than 5 ms are logged.
            if (trades == null || trades.Count == 0)
                m_tradesCache.Remove(key);
            else if (sw.ElapsedMilliseconds > 5)
                LoggerManager.Debug(s_log, "[{0}] GetTradesForDate '{1}' : {2}. Count = {3}. Time: {4}ms. Last is {5}", m_cacheName, securityId, date, trades.Count, sw.ElapsedMilliseconds, trades[trades.Count - 1].Date);
            return trades;
        }

        private static string GetCacheKey(string securityId, DateTime date)
        {
            return securityId + ":" + date.ToShortDateString();
        }

        private static List<TradeInfo> CheckDuplicates(string securityId, DateTime date, List<TradeInfo> list)
        {
            var sw = new Stopwatch();
            sw.Start();
            // Distinct keeps the first trade for each number in its original order; the original
            // list is returned when nothing was removed, and the new list otherwise.
            var checkedList = new List<TradeInfo>(list.Count);
            checkedList.AddRange(list.Distinct(new TradeComparer()));
            if (list.Count==checkedList.Count)
                return list;
            LoggerManager.Warn(s_log, $"{securityId}:{date} has {list.Count - checkedList.Count} duplicates! Time to check {sw.ElapsedMilliseconds}ms");
            return checkedList;
        }

        private void HeaderLoader(BinaryReader reader, int version)
        {
            // The header is read only to move the reader past it; the restored info is not kept.
            if (version >= MinVersionWithHeader)
            {
                var info = new TradeCacheSecurityInfo();
                info.Restore(reader, version);
            }
        }

        public void MarkAsModified()
        {
            lock (m_locker)
            {
                m_isModified = true;
            }
        }
    }
}
