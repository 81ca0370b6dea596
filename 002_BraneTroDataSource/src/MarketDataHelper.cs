/*
 * Market-data half of a data source, between ConnectableHelper and TradableHelper. It keeps the
 * source's securities (m_securities) and one security data object per security id (m_secDatas),
 * answers the ISecuritiesInfo queries from m_securities, and tells every security data that can
 * hear it about connects and disconnects. Sources override the queries they answer otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BraneTro.DataSource
{
    public abstract class MarketDataHelper : ConnectableHelper
    {
        /// <summary>
        /// Securities of the source, by id.
        /// </summary>
        protected readonly SecurityCollection m_securities = new SecurityCollection();

        /// <summary>
        /// Security data by security id; users lock it while they read or change it.
        /// </summary>
        protected readonly IDictionary<string, ISecurityData> m_secDatas = new Dictionary<string, ISecurityData>();

        /// <summary>
        /// The security data made for the security, or null when none is made.
        /// </summary>
        public virtual ISecurityData GetSecurityData(IDataSourceSecurity security)
        {
            if (security == null)
                return null;
            lock (m_secDatas)
            {
                m_secDatas.TryGetValue(security.Id, out var data);
                return data;
            }
        }

        /// <summary>
        /// The trade place of a known security with that id, or null.
        /// </summary>
        public virtual IDataSourceTradePlace GetTradePlaceById(string id)
        {
            return GetTradePlaces(false).FirstOrDefault(tp => tp.Id == id);
        }

        /// <summary>
        /// The trade places of the known securities.
        /// </summary>
        public virtual IEnumerable<IDataSourceTradePlace> GetTradePlaces(bool onlyAllowedTrade)
        {
            return m_securities.Select(sec => sec.TradePlace).Where(tp => tp != null).Distinct().ToArray();
        }

        public virtual IDataSourceSecurity GetSecurityById(string id)
        {
            return m_securities.GetSecurityById(id);
        }

        /// <summary>
        /// Searches the known securities only; newInfos is not called.
        /// </summary>
        public virtual IEnumerable<IDataSourceSecurity> GetSecurities(string filter, ActiveType activeType, string placeId, NewSecuritiesInfo newInfos = null, bool exactMatch = false)
        {
            return m_securities.GetSecurities(filter, activeType, placeId, exactMatch);
        }

        public virtual IEnumerable<DateTime> GetExpirations(IDataSourceSecurity baseSecurity)
        {
            return m_securities.GetExpirations(baseSecurity);
        }

        public virtual IEnumerable<DateTime> GetExpirations(string placeId = null, ActiveType activeType = ActiveType.Futures)
        {
            return m_securities.GetExpirations(placeId, activeType);
        }

        /// <summary>
        /// The kinds of the known securities together.
        /// </summary>
        public virtual ActiveType GetSupportActiveTypes()
        {
            return m_securities.Aggregate(ActiveType.Empty, (types, sec) => types | sec.ActiveType);
        }

        /// <summary>
        /// Whether AfterConnect tells the security data about the connect; false leaves that to the
        /// source that serves the market data.
        /// </summary>
        protected virtual bool UpdateSecurityDataAfterConnect => true;

        /// <summary>
        /// Whether AfterConnect tells the security data in parallel.
        /// </summary>
        protected virtual bool UseParallelAfterConnect => false;

        /// <summary>
        /// Called once the link is up; calls OnAfterConnect of every security data that can hear it.
        /// </summary>
        protected virtual void AfterConnect()
        {
            if (!UpdateSecurityDataAfterConnect)
                return;
            var datas = ConnectableSecurityDatas();
            if (UseParallelAfterConnect)
                Parallel.ForEach(datas, data => data.OnAfterConnect());
            else
                Array.ForEach(datas, data => data.OnAfterConnect());
        }

        /// <summary>
        /// Called on every disconnect path; calls OnAfterDisconnect of every security data that can
        /// hear it.
        /// </summary>
        protected virtual void AfterDisconnect()
        {
            Array.ForEach(ConnectableSecurityDatas(), data => data.OnAfterDisconnect());
        }

        private IConnectableSecurityData[] ConnectableSecurityDatas()
        {
            lock (m_secDatas)
            {
                return m_secDatas.Values.OfType<IConnectableSecurityData>().ToArray();
            }
        }
    }
}
