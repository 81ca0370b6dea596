/*
 * Keeps a data source's instruments keyed by Id and groups options into chains keyed by their base
 * instrument's Id, with lookups by Id, by full name and by text filter. Add stores an instrument
 * and then calls Update, which files an option into its chain and creates the chain on first use.
 * Every lookup and change locks the shared Locker, and most return materialized arrays or lists,
 * so callers can use the result after the lock is released. The full-name index is built lazily
 * on first use from the instruments present at that moment; Add files later instruments into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Enumeration yields a snapshot of all instruments.
    /// </summary>
    public class SecurityCollection : IEnumerable<IDataSourceSecurity>
    {
        private readonly object m_locker = new object();
        /// <summary>
        /// One entry per Id; ReplaceWithNew can make two Ids point to the same instrument.
        /// </summary>
        private readonly Dictionary<string, IDataSourceSecurity> m_securities = new();
        /// <summary>
        /// Option chains keyed by the base instrument's Id, filled by Update.
        /// </summary>
        private readonly Dictionary<string, OptionSecurity> m_options = new();
        /// <summary>
        /// Null until the first full-name lookup; once it is built, Add and Remove keep it current.
        /// </summary>
        private Dictionary<string, IDataSourceSecurity> m_securitiesByFullName;

        /// <summary>
        /// When true, Update asserts that the instrument passed in is the one stored under its Id.
        /// </summary>
        public bool DebugCheck { get; set; } = false;

        /// <summary>
        /// Exposed so callers can hold the same lock across several calls.
        /// </summary>
        public object Locker => m_locker;

        public int Count
        {
            get
            {
                lock (m_locker)
                {
                    return m_securities.Count;
                }
            }
        }

        public void Add(IDataSourceSecurity security)
        {
            lock (m_locker)
            {
                // Both values are required: Id is the dictionary key, and GetOptions(tradePlaceId)
                // reads the trade place of base instruments.
                Contract.Assert(security.Id != null, "Security Id is null");
                Contract.Assert(security.TradePlace != null, "Security TradePlace is null");

                // An instrument whose Id is already present replaces the earlier one instead of
                // failing; the earlier one's full name leaves the index.
                if (m_securitiesByFullName != null && m_securities.TryGetValue(security.Id, out IDataSourceSecurity old) && !string.IsNullOrEmpty(old.FullName))
                    m_securitiesByFullName.Remove(old.FullName);
                m_securities[security.Id] = security;
                if (m_securitiesByFullName != null && !string.IsNullOrEmpty(security.FullName))
                    m_securitiesByFullName[security.FullName] = security;
                Update(security);
            }
        }

        public IDataSourceSecurity Remove(string id)
        {
            lock (m_locker)
            {
                // Returns null when the Id is unknown. Option chains that already hold the
                // instrument are left unchanged.
                if (m_securities.TryGetValue(id, out IDataSourceSecurity security))
                {
                    m_securities.Remove(id);
                    if (!string.IsNullOrEmpty(security.FullName))
                        m_securitiesByFullName?.Remove(security.FullName);
                }

                return security;
            }
        }

        // NOTE: Бывает, что опционы съезжают между сериями.
        // Т.е. был такой опцион, был, и вдруг его нет
        // И вдруг он появляется под другим именем.
        // Для таких случаев вполне можно перго обмануть, перенаправив на тот, что есть под другим именем.
        public void ReplaceWithNew(string oldId, string id)
        {
            lock (m_locker)
            {
                // Afterwards, lookups by oldId return the instrument stored under id, whose own Id
                // is the new one. If id is not present, the indexer throws KeyNotFoundException.
                m_securities[oldId] = m_securities[id];
            }
        }

        public void Update(IDataSourceSecurity security)
        {
            lock (m_locker)
            {
                if (DebugCheck)
                    Contract.Assert(Equals(m_securities[security.Id], security));

                // Only instruments with a base instrument and an option type go into a chain;
                // everything else needs no extra indexing.
                if (IsOption(security))
                {
                    IDataSourceSecurity baseAct = security.BaseSecurity;
                    OptionSecurity options = GetOption(baseAct.Id);
                    // The first option for a base instrument creates its chain.
                    if (options == null)
                    {
                        options = new OptionSecurity { BaseSecurity = baseAct };
                        m_options.Add(baseAct.Id, options);
                    }
                    options.Add(security);
                }
            }
        }

        public IDataSourceSecurity GetSecurityById(string id)
        {
            IDataSourceSecurity security = null;
            // The Id is trimmed before lookup, so " ABC " finds "ABC"; null or empty input gives
            // null.
            if (!string.IsNullOrEmpty(id))
                lock (m_locker)
                    m_securities.TryGetValue(id.Trim(), out security);
            return security;
        }

        public IDataSourceSecurity GetSecurityByFullName(string name)
        {
            // The match is exact and case-sensitive, unlike the text filter in GetSecurities.
            lock (m_locker)
            {
                CheckFullNameIndex();
                IDataSourceSecurity security = null;
                if(!string.IsNullOrEmpty(name))
                    m_securitiesByFullName.TryGetValue(name, out security);
                return security;
            }
        }

        private void CheckFullNameIndex()
        {
            // Called under the lock. Returns at once when the index already exists; otherwise the
            // index is built.
            if (m_securitiesByFullName != null)
                return;
            lock (m_locker)
            {
                m_securitiesByFullName = new Dictionary<string, IDataSourceSecurity>();
                m_securities.Values.ForEach(sec =>
                {
                    // Instruments without a full name are skipped. When two share a full name, the
                    // later one in enumeration order wins.
                    if (!string.IsNullOrEmpty(sec?.FullName))
                        m_securitiesByFullName[sec.FullName] = sec;
                });
            }
        }

        public IEnumerable<IDataSourceSecurity> GetSecurities(string filter, ActiveType activeType, string placeId, bool exactMatch)
        {
            lock (m_locker)
            {
                IEnumerable<IDataSourceSecurity> secs = m_securities.Values;
                // With the All flag set, every type passes. Otherwise an instrument passes when
                // its type shares at least one bit with the mask.
                if (!activeType.HasFlag(ActiveType.All))
                {
                    // выбираем только входящие типы из всех бумаг по маске
                    secs = secs.Where(sec => (activeType & sec.ActiveType) != 0);
                }

                // Lowercased once here because CheckSecurity lowercases the instrument fields but
                // compares them with the filter as given.
                string lower = filter?.ToLower();
                IEnumerable<IDataSourceSecurity> res = secs.Where(sec => CheckSecurity(sec, placeId, lower, exactMatch));
                // Sorted by Name and copied to an array inside the lock, so the deferred Where
                // clauses run while the lock is held.
                return res.OrderBy(s => s.Name).ToArray();
            }
        }

        public IEnumerable<DateTime> GetExpirations(string placeId, ActiveType activeType)
        {
            lock (m_locker)
            {
                IEnumerable<IDataSourceSecurity> secs = m_securities.Values;
                if (!activeType.HasFlag(ActiveType.All))
                {
                    // выбираем только входящие типы из всех бумаг по маске
                    secs = secs.Where(sec => (activeType & sec.ActiveType) != 0);
                }

                // Instruments with no expiration (DateTime.MinValue) are left out, and the
                // distinct dates come in no particular order.
                return secs
                .Where(sec => sec.ExpirationDate != DateTime.MinValue && CheckSecurity(sec, placeId, null, false))
                .Select(sec => sec.ExpirationDate)
                .Distinct()
                .ToList();
            }
        }

        public IEnumerable<DateTime> GetExpirations(IDataSourceSecurity baseSecurity)
        {
            Contract.Assert(baseSecurity != null);
            lock (m_locker)
            {
                // Unlike the overload above, this one does not drop DateTime.MinValue, so an
                // option without an expiration adds that value.
                return m_securities.Values
                    .Where(sec => sec.BaseSecurity != null && Equals(sec.BaseSecurity, baseSecurity))
                    .Select(sec => sec.ExpirationDate)
                    .Distinct()
                    .ToList();
            }
        }

        private static bool CheckSecurity(IDataSourceSecurity sec, string placeId, string filter, bool exactMatch)
        {
            // A null placeId means any trade place. An instrument with an empty Id never matches.
            if (
                ((placeId != null)
                && ((sec.TradePlace == null) || (sec.TradePlace.Id != placeId)))
                || string.IsNullOrEmpty(sec.Id)
                )
            {
                return false;
            }

            if (string.IsNullOrEmpty(filter))
                return true;

            // Exact mode needs the whole Id, Name or FullName to equal the filter after
            // lowercasing. Otherwise a substring is enough, so the filter "bc" matches Id "ABC".
            if (exactMatch)
            {
                return sec.Id.ToLower().Equals(filter, StringComparison.Ordinal) ||
                       (!string.IsNullOrEmpty(sec.Name) && sec.Name.ToLower().Equals(filter, StringComparison.Ordinal)) ||
                       (!string.IsNullOrEmpty(sec.FullName) &&
                        sec.FullName.ToLower().Equals(filter, StringComparison.Ordinal));
            }

            return sec.Id.ToLower().IndexOf(filter, StringComparison.Ordinal) >= 0 ||
                   (!string.IsNullOrEmpty(sec.Name) && sec.Name.ToLower().IndexOf(filter, StringComparison.Ordinal) >= 0) ||
                   (!string.IsNullOrEmpty(sec.FullName) &&
                    sec.FullName.ToLower().IndexOf(filter, StringComparison.Ordinal) >= 0);
        }

        public int ClearOptions()
        {
            lock (m_locker)
            {
                // Returns how many chains were dropped. The instruments themselves stay in the
                // collection, and chains refill only as Update is called again.
                int count = m_options.Count;
                m_options.Clear();
                return count;
            }
        }

        public IEnumerable<OptionSecurity> GetOptions()
        {
            lock (m_locker)
            {
                return m_options.Values.ToArray();
            }
        }

        public IEnumerable<OptionSecurity> GetOptions(string tradePlaceId)
        {
            lock (m_locker)
            {
                List<OptionSecurity> res = new List<OptionSecurity>(m_options.Count);
                foreach (OptionSecurity o in m_options.Values)
                {
                    // Chains are selected by their base instrument's trade place, using ordinal
                    // string equality.
                    if (o.BaseSecurity.TradePlace.Id.Equals(tradePlaceId))
                        res.Add(o);
                }

                return res;
            }
        }

        public OptionSecurity GetOption(string baseActiveName)
        {
            OptionSecurity optSec = null;
            // The key is the base instrument's Id; null or empty input returns null.
            if (!string.IsNullOrEmpty(baseActiveName))
                lock (m_locker)
                    m_options.TryGetValue(baseActiveName, out optSec);
            return optSec;
        }

        public IEnumerable<IDataSourceSecurity> SelectOptionStrikes(SecuritySelectorDelegate dlg)
        {
            lock (m_locker)
            {
                // The delegate sees only options, and the result is copied before the lock is
                // released.
                return m_securities.Values.Where(IsOption).Where(security => dlg(security)).ToArray();
            }
        }

        public IDataSourceSecurity[] ToArray()
        {
            lock (m_locker)
            {
                return m_securities.Values.ToArray();
            }
        }

        public IEnumerator<IDataSourceSecurity> GetEnumerator()
        {
            lock (m_locker)
            {
                // Enumerates a copy, so the collection can change during a foreach without
                // affecting or breaking it.
                return m_securities.Values.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static bool IsOption(IDataSourceSecurity security)
        {
            // An option type alone is not enough; the instrument also needs a base instrument for
            // its chain.
            return security.BaseSecurity != null && ActiveTypeHelper.IsOption(security.ActiveType);
        }
    }
}
