/*
 * Lets a trading connector trade through its own broker while taking instruments and market data
 * from a second provider. One semaphore guards the reference to the second provider:
 * UpdateAltSource takes it on the caller's thread, a background worker swaps event subscriptions
 * and then releases it, and every reader goes through GetAltDataSource, so readers wait for the
 * swap to finish. Each instrument is held as a SecurityWithAltSource that pairs the broker's
 * security with its counterpart; these pairs are built lazily on lookup and rebuilt after each
 * swap. The ConnectionState override and the second provider's state handler report Connected only
 * when both sides are ready, and AltSecurityData serves each instrument's data with times shifted
 * by TimeDiffrenceWithAlt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using BraneTro.DataCommon;
using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Источник с данными из другого провайдера.
    /// </summary>
    public abstract class BaseDataSourceWithAltMarketData : BaseMultiLicensedDataSource, IDataSourceWithAltMarketData, IAltMarketTimeDifference
    {

        #region Переменные

        // ReSharper disable once InconsistentNaming
        private static readonly ILogger s_log = LoggerManager.GetLogger<BaseDataSourceWithAltMarketData>();

        /// <summary>
        /// Records whether the alternative source was already connected when ProcessAltConnect last
        /// ran. ProcessDisconnectFromAlt reads it so that it only disconnects a source that this
        /// connector connected itself.
        /// </summary>
        private bool m_isAltDataSourceWasConnected;

        /// <summary>
        /// Set when the main connection reports Connected and cleared on any state other than
        /// Connecting. It lets the alternative source's state handler raise the combined state to
        /// Connected once its own side becomes ready.
        /// </summary>
        private bool m_isMainDsReady;

        /// <summary>
        /// Has a count of one. UpdateAltSource takes it on the calling thread and releases it on a
        /// worker thread, so it is never a lock with thread ownership. GetAltDataSource briefly
        /// takes and releases it, so every reader blocks while a swap is in progress.
        /// </summary>
        private readonly SemaphoreSlim m_altDataSourceInitializingLock = new SemaphoreSlim(1);
        #endregion

        /// <summary>
        /// Only passes its arguments to the base; the alternative source stays null until
        /// UpdateAltSource is called.
        /// </summary>
        protected BaseDataSourceWithAltMarketData(string name, string baseDataFolder, bool isDemo = false)
            : base(name, baseDataFolder, isDemo)
        {
        }


        #region Свойства

        /// <summary>
        /// Альтернативный источник.
        /// </summary>
        private volatile IDataSource m_altDataSource;

        /// <summary>
        /// Название провайдера с альтернативными данными.
        /// </summary>
        /// <exception cref="InvalidOperationException">При выполнении PROD-3911 этот класс вообще не должен был пострадать и сеттер использоваться не должен</exception>
        public string AltDataSourceTypeName
        {
            // Requires the alternative source to be set. The runtime type name it returns is the
            // key that every mapping method of the subclass receives.
            get
            {
                Contract.Assert(m_altDataSource != null);
                return m_altDataSource.GetType().Name;
            }
            set
            {
                // The setter always throws, so the name can only come from the source object
                // itself.
                throw new InvalidOperationException("При выполнении PROD-3911 этот класс вообще не должен был пострадать и сеттер использоваться не должен");
            }
        }

        #endregion


        #region Поддержка альтернативных источников

        /// <summary>
        /// Returns at once when nothing would change: no name and no source, or a source that
        /// already has the requested name. Otherwise the semaphore is taken here, before the worker
        /// is queued, so readers block from this moment until the worker releases it.
        /// </summary>
        protected void UpdateAltSource(string altDsName)
        {
            if (string.IsNullOrEmpty(altDsName) && m_altDataSource == null
                || m_altDataSource != null && m_altDataSource.Name == altDsName)
            {
                return;
            }

            // If a previous swap is still running, this call waits here until that swap's worker
            // releases the semaphore, so swaps never overlap.
            m_altDataSourceInitializingLock.Wait();
            Contract.Assert(m_altDataSourceInitializingLock.CurrentCount == 0);

            AppUtils.QueueUserWorkItem(() =>
            {
                try
                {
                    // The worker runs while the semaphore taken by the caller is still held.
                    Contract.Assert(m_altDataSourceInitializingLock.CurrentCount == 0);
                    LoggerManager.Debug(s_log, "[{0}] Alternative provider '{1}' is initializing.", Name, altDsName);

                    // The connector itself may implement IAltSourceTradeSubscriber. If so, it also
                    // receives the order, trade, operation and account events of an alternative
                    // source that is a portfolio source.
                    var tradeSubscriber = this as IAltSourceTradeSubscriber;

                    // Unhooks the old source's handlers before the reference is dropped, so the
                    // old source no longer calls back into this connector.
                    if (m_altDataSource != null)
                    {
                        ((IConnectable)m_altDataSource).ConnectionStateChanged -= AltDataSourceOnConnectionStateChanged;

                        //В рамках EXT-1101 доделка подключения торговли к БФ с ФБ
                        if (tradeSubscriber != null && m_altDataSource is IPortfolioSource)
                        {
                            ((IPortfolioSource)m_altDataSource).DetachTradeEvents(tradeSubscriber.AltSourceOrderCreated, tradeSubscriber.AltSourceNewTrade, tradeSubscriber.AltSourceOperationInfo);
                            ((IPortfolioSource)m_altDataSource).DetachAccountEvents(tradeSubscriber.AltSourceAccountAdded, tradeSubscriber.AltSourceBalance);
                        }
                    }

                    // Cleared first, so an empty name leaves the connector with no alternative
                    // source at all.
                    m_altDataSource = null;

                    if (!string.IsNullOrEmpty(altDsName))
                    {
                        // The Result call blocks this worker until the manager finishes. A result
                        // that is not an IDataSource becomes null.
                        m_altDataSource = Locator.Current.GetInstance<IDataSourceManager>().GetAsync(altDsName).Result;

                        // только тот провайдер, который нужен
                        if (m_altDataSource != null && !IsThisAltDataSourceSupported(AltDataSourceTypeName))
                        {
                            m_altDataSource = null;
                        }

                        // Only a source that was accepted gets the state handler and the trade and
                        // account handlers.
                        if (m_altDataSource != null)
                        {
                            ((IConnectable)m_altDataSource).ConnectionStateChanged += AltDataSourceOnConnectionStateChanged;

                            //В рамках EXT-1101 доделка подключения торговли к БФ с ФБ
                            if (tradeSubscriber != null && m_altDataSource is IPortfolioSource)
                            {
                                ((IPortfolioSource)m_altDataSource).AttachTradeEvents(tradeSubscriber.AltSourceOrderCreated, tradeSubscriber.AltSourceNewTrade, tradeSubscriber.AltSourceOperationInfo);
                                ((IPortfolioSource)m_altDataSource).AttachAccountEvents(tradeSubscriber.AltSourceAccountAdded, tradeSubscriber.AltSourceBalance);
                            }
                        }
                    }
                }
                finally
                {
                    // Runs even when the lookup throws, so readers waiting in GetAltDataSource are
                    // never blocked for good.
                    LoggerManager.Debug(s_log, "[{0}] Alternative provider '{1}' is initialized.", Name, altDsName);
                    // Releases the count taken on the caller's thread in UpdateAltSource.
                    m_altDataSourceInitializingLock.Release();
                }

                // Must come after the release: it reaches GetAltDataSource, which waits on the
                // same semaphore, and SemaphoreSlim does not allow a thread to enter twice. If the
                // try block throws, the exception leaves the worker before this line is reached.
                UpdateWholeSecurities();
            }, TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// Does not call the base loader; it only queues CheckAndSendOrdersAndTrades on a
        /// background task.
        /// </summary>
        protected override void LoadCache(bool setExpiredAlways, bool? setEqExpired = null)
        {
            // A cache folder must be configured before the cache is loaded.
            Contract.Assert(!String.IsNullOrEmpty(CacheFolder));

            // When setEqExpired is not given, it takes the value of setExpiredAlways.
            AppUtils.QueueUserWorkItem(() => CheckAndSendOrdersAndTrades(setExpiredAlways, setEqExpired ?? setExpiredAlways), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Разница в секундах между временем альтернативного источника данных и текущего источника данных.
        /// </summary>
        public TimeSpan TimeDiffrenceWithAlt { get; private set; }

        /// <summary>
        /// Starts the connection to the alternative source and measures the time offset between the
        /// two servers. The offset is reset to zero first, so if there is no source, no time shift
        /// is applied.
        /// </summary>
        protected void ProcessAltConnect()
        {
            TimeDiffrenceWithAlt = new TimeSpan();

            // Goes through the semaphore, so this call waits for any swap in progress to finish.
            var ds = GetAltDataSource();
            if (ds == null) return;
            var altDataSource = (IConnectable)ds;

            LoggerManager.Info(s_log, "[{0}] Connect to alternative provider '{1}'. Current alt status is '{2}'", Name, ds.Name, altDataSource.ConnectionState);
            // Remembers whether the source was already up before this call, which decides later
            // whether ProcessDisconnectFromAlt may take it down.
            var newAltDataSourceConnected = altDataSource.IsConnected;
            if (newAltDataSourceConnected != m_isAltDataSourceWasConnected)
            {
                LoggerManager.Info(s_log, "[{0}] Changing flag isAltDataSourceWasConnected from {1} to {2}", Name, m_isAltDataSourceWasConnected, newAltDataSourceConnected);
                m_isAltDataSourceWasConnected = newAltDataSourceConnected;
            }

            // Connect is only requested when the source was not already connected.
            if (!m_isAltDataSourceWasConnected)     //Пытаемся подключиться
            {
                altDataSource.Connect();
            }
            // The offset is the main shift minus the alternative shift. For example, with shifts
            // of 3 h and 1 h the offset is 2 h, so an alternative bar stamped 10:00 is presented
            // at 12:00.
            TimeDiffrenceWithAlt = ServerTimeLocalShift - altDataSource.ServerTimeLocalShift;
        }

        /// <summary>
        /// Disconnects the alternative source only if it is connected now and was not connected
        /// before ProcessAltConnect ran. A source that was already connected independently is left
        /// running.
        /// </summary>
        private void ProcessDisconnectFromAlt()
        {
            if (m_altDataSource != null && !m_isAltDataSourceWasConnected && ((IConnectable)m_altDataSource).IsConnected)
            {
                LoggerManager.Info(s_log, "[{0}] Disconnect from alternative provider {1}. isAltDataSourceWasConnected:{2}", Name, m_altDataSource.Name, m_isAltDataSourceWasConnected);
                ((IConnectable)m_altDataSource).Disconnect();
            }
        }

        /// <summary>
        /// Public entry point that sends the value through the overridden setter and its combining
        /// rules.
        /// </summary>
        public void SetConnectionState(DSConnectionState state)
        {
            ConnectionState = state;
        }

        /// <summary>
        /// Combines the main state with the alternative source's readiness before the result is
        /// stored in the base.
        /// </summary>
        public override DSConnectionState ConnectionState
        {
            get { return base.ConnectionState; }
            set
            {
                // Repeated values are ignored, so the side effects below run only on a real
                // change.
                if (ConnectionState == value)
                {
                    return;
                }
                var resultState = value;

                // Main Connected while the alternative source exists but is not ready is stored as
                // Connecting. For example, if main connects first, the stored state stays
                // Connecting until AltDataSourceOnConnectionStateChanged sees both sides ready.
                if (value == DSConnectionState.Connected)
                {
                    m_isMainDsReady = true;

                    if (m_altDataSource != null && !((IConnectable)m_altDataSource).IsReady)
                    {
                        resultState = DSConnectionState.Connecting;
                    }
                }
                else if (value != DSConnectionState.Connecting)
                {
                    // Any state other than Connected or Connecting means the main side is no
                    // longer ready.
                    m_isMainDsReady = false;
                    if (!IsConnectedState(value))
                    {
                        // Queued on a background task, so the setter does not block on
                        // disconnecting the other source.
                        AppUtils.QueueUserWorkItem(ProcessDisconnectFromAlt, TaskCreationOptions.LongRunning);
                    }
                }

                base.ConnectionState = resultState;
            }
        }



        /// <summary>
        /// Reacts to state changes of the alternative source. It sends the combined state back to
        /// Connecting when that source drops, and forward to Connected when both sides are ready.
        /// Exceptions are logged as warnings and not rethrown, so they do not reach the source that
        /// raised the event.
        /// </summary>
        private void AltDataSourceOnConnectionStateChanged(IConnectable altDs, DSConnectionState oldState, DSConnectionState newState)
        {
            try
            {
                // Reads the current field rather than the sender argument.
                var altDataSource = (IConnectable)m_altDataSource;

                if (!IsConnectedState(newState))
                {
                    // A ready main connection is shown as Connecting while its data side is down.
                    if (IsReady)
                        ConnectionState = DSConnectionState.Connecting;

                    //Запустим переподключение
                    AppUtils.QueueUserWorkItem(() =>
                    {
                        // Waits ten seconds, then reconnects only if the main connection is not
                        // disconnected and the alternative source is still disconnected.
                        Thread.Sleep(10 * 1000);
                        if (!IsDisconnectedState && altDataSource.IsDisconnectedState)
                            altDataSource.Connect();
                    }, TaskCreationOptions.LongRunning);
                }

                // Setting Connected goes through the override, which checks the alternative
                // source's readiness again before storing the state. AfterAltSourceConnected runs
                // on every such event while both sides are ready.
                if (altDataSource.IsReady && m_isMainDsReady)
                {
                    ConnectionState = DSConnectionState.Connected;
                    AfterAltSourceConnected();
                }
            }
            catch (Exception ee)
            {
                LoggerManager.Warn(s_log, ee);
            }
        }

        /// <summary>
        /// Hook for subclasses, called each time both sides are ready after a state change of the
        /// alternative source; empty by default.
        /// </summary>
        public virtual void AfterAltSourceConnected()
        {
        }

        /// <summary>
        /// Тип провайдера с альтернативными данными.
        /// </summary>
        public abstract bool IsThisAltDataSourceSupported(string typeName);

        /// <summary>
        /// Тип провайдера с альтернативными данными.
        /// </summary>
        public abstract IEnumerable<string> GetAltDataSourcesSupported();

        /// <summary>
        /// The four mappings below take the alternative source's type name from
        /// AltDataSourceTypeName. This one turns a main trade place id into the alternative one.
        /// </summary>
        protected abstract string GetAltTradePlaceId(string altDsTypeName, string tpId);

        /// <summary>
        /// Maps an alternative trade place id, together with the instrument type, to the main trade
        /// place id.
        /// </summary>
        protected abstract string GetTradePlaceFromAltId(string altDsTypeName, string altTpId, ActiveType altSecType);

        /// <summary>
        /// Gives the main broker's security id for an alternative instrument.
        /// </summary>
        protected abstract string GetTradeSecurityIdFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity);

        /// <summary>
        /// Gives the alternative source's security id for a main broker security; the lookup and
        /// linking helpers below use it.
        /// </summary>
        protected abstract string GetAltSecurityIdFromTradeSecurity(string altDsTypeName, IDataSourceSecurity tradeSecurity);

        /// <summary>
        /// Задает необходимые значения ISecurityWithAltSource во время добавления инструмента.
        /// </summary>
        /// <param name="altSecurity">Альтернативный инструмент.</param>
        /// <param name="exchange">Источник торгов.</param>
        protected abstract void AddSecurity(IDataSourceSecurity altSecurity, string exchange);

        #region Generate SecurityData

        /// <summary>
        /// The only reader of the alternative source that waits for UpdateAltSource. It returns
        /// whatever reference is in place once no swap is running, and that may be null.
        /// </summary>
        private IDataSource GetAltDataSource()
        {
            try
            {
                m_altDataSourceInitializingLock.Wait();
                return m_altDataSource;
            }
            finally
            {
                m_altDataSourceInitializingLock.Release();
            }
        }

        /// <summary>
        /// The default call always asks for alternative-backed data.
        /// </summary>
        public override ISecurityData GetSecurityData(IDataSourceSecurity security)
        {
            return GetSecurityData(security, true);
        }

        /// <summary>
        /// Returns null when the security is null, when there is no alternative source, or when the
        /// security has no alternative counterpart. Results are cached per security id in
        /// m_secDatas under its lock.
        /// </summary>
        public ISecurityData GetSecurityData(IDataSourceSecurity security, bool makeAltAlways)
        {
            if (security == null)
                return null;

            var altDs = GetAltDataSource();
            if (altDs == null)
                return null;

            lock (m_secDatas)
            {
                ISecurityData secData = null;
                IConnectableSecurityData cachedData = null;
                // A cached entry that is not an AltSecurityData is kept in cachedData, so it can
                // become the main data inside the new wrapper.
                if (m_secDatas.ContainsKey(security.Id))
                {
                    secData = m_secDatas[security.Id];
                    cachedData = (IConnectableSecurityData)secData;
                }

                // With makeAltAlways false, any cached entry is returned, even one that is not
                // alternative-backed.
                if (!makeAltAlways)
                    if (secData != null)
                        return secData;

                // A cached wrapper is reused, so each security gets at most one AltSecurityData.
                if (secData is AltSecurityData)
                    return secData;

                // A security that is not a SecurityWithAltSource has no alternative counterpart.
                var found = GetSecurityById(security.Id);
                Contract.Assert(found != null, "Unknown security!");
                var sec = found as SecurityWithAltSource;

                if (sec?.AltSecurity != null)
                {
                    secData = altDs.GetSecurityData(sec.AltSecurity);
                    if (secData != null)
                    {
                        // The alternative data serves bars and trades. The earlier main data, if
                        // any, becomes MainData, which then supplies fin-info and the order book.
                        var cs = new AltSecurityData((IConnectableSecurityData)secData, sec, this);
                        if (cachedData != null)
                            cs.MainData = cachedData;
                        secData = cs;
                        m_secDatas[sec.Id] = secData;
                    }
                    // If the alternative source returns no data, null is returned and nothing is
                    // cached.
                    return secData;
                }

                return null;
            }
        }

        /// <summary>
        /// Unwraps a linked security to its broker-side security. Any other security is returned as
        /// is.
        /// </summary>
        protected IDataSourceSecurity CastToTradeSecurity(IDataSourceSecurity security)
        {
            if (security is SecurityWithAltSource)
            {
                security = ((SecurityWithAltSource)security).TradeSecurity;
            }

            return security;
        }

        #endregion

        #endregion


        #region Функциональные возможности риды

        /// <summary>
        /// Only UseAdditionalPlaces is answered by the alternative source; every other feature, and
        /// every feature when no source is set, is answered by the base.
        /// </summary>
        public override bool IsFeatureSupported(DataSourceFeatures feature)
        {
            var altDs = GetAltDataSource();
            if (altDs != null)
            {
                switch (feature)
                {
                    case DataSourceFeatures.UseAdditionalPlaces:
                        return altDs.IsFeatureSupported(feature);
                }
            }
            return base.IsFeatureSupported(feature);
        }

        #endregion


        #region Functions

        #region InfoLoad



        /// <summary>
        /// Looks in the main list first. On a miss it asks the alternative source, links the result
        /// to the mapped trade place, lets the subclass add it, and reads the main list again.
        /// </summary>
        public override IDataSourceSecurity GetSecurityById(string id)
        {
            var sec = base.GetSecurityById(id);
            if (sec != null)
                return sec;

            var dsWithMarketData = GetAltDataSource();
            var altSecInfo = (ISecuritiesInfo)dsWithMarketData;
            // A source that is not an ISecuritiesInfo becomes null after the cast, so the lookup
            // is skipped and null is returned.
            var altSec = altSecInfo?.GetSecurityById(id);
            if (altSec != null)
            {
                string tpId = GetTradePlaceFromAltId(AltDataSourceTypeName, altSec.TradePlace.Id, altSec.ActiveType);
                var tradePlace = GetTradePlaceById(tpId);

                // No broker security is passed, so this creates the linked wrapper with only its
                // alternative side set; UpdateTradeSecurity can fill in the broker side later.
                UpdateSecurity(tradePlace, null, null, altSec);
                AddSecurity(altSec, tpId);
                sec = base.GetSecurityById(id);
            }

            return sec;
        }

        /// <summary>
        /// A lazy iterator: nothing is looked up or linked until the caller enumerates the result.
        /// Each alternative instrument is paired with the broker security that the subclass maps it
        /// to.
        /// </summary>
        private IEnumerable<IDataSourceSecurity> ProcessAltSecurities(IEnumerable<IDataSourceSecurity> altSecs, IDataSourceTradePlace tp)
        {
            foreach (var altSec in altSecs)
            {
                var sec = GetSecurityById(altSec.Id);

                // Watch Out!
                // TradePlaceId для TradeSecurity - так быть не должно!
                string mainTp = GetTradePlaceFromAltId(AltDataSourceTypeName, altSec.TradePlace.Id, altSec.ActiveType);
                // An explicit trade place wins over the one mapped from the instrument's own
                // alternative place.
                var tradePlace = tp ?? GetTradePlaceById(mainTp);
                string tradeSecId = GetTradeSecurityIdFromAltSecurity(AltDataSourceTypeName, altSec);
                // A pair found for the trade id is unwrapped to its broker security, so pairs
                // never nest.
                var tradeSec = CastToTradeSecurity(GetSecurityById(tradeSecId));
                Contract.Assert(!(tradeSec is SecurityWithAltSource));

                sec = UpdateSecurity(tradePlace, sec, tradeSec, altSec);

                yield return sec;
            }
        }

        /// <summary>
        /// With an alternative source, the search runs there with the trade place id translated.
        /// Both the immediate results and the asynchronously reported ones are linked to broker
        /// securities before they are returned or passed to newInfos.
        /// </summary>
        public override IEnumerable<IDataSourceSecurity> GetSecurities(string filter, ActiveType activeType, string placeId, NewSecuritiesInfo newInfos = null, bool exactMatch = false)
        {
            var altDs = GetAltDataSource();
            if (altDs != null)
            {
                // A null place id means the search covers all places, and each instrument's trade
                // place is then taken from its own alternative place.
                var tradePlace = placeId == null ? null : GetTradePlaceById(placeId);
                string altPlaceId = GetAltTradePlaceId(AltDataSourceTypeName, placeId);
                var securities = altDs.GetSecurities(filter, activeType, altPlaceId, alts =>
                {
                    var secs = ProcessAltSecurities(alts, tradePlace);
                    newInfos?.Invoke(secs);
                }, exactMatch);

                // Returned lazily, so the linking happens while the caller enumerates.
                return ProcessAltSecurities(securities, tradePlace);
            }
            return base.GetSecurities(filter, activeType, placeId, newInfos, exactMatch);
        }


        /// <summary>
        /// Creates or updates the pairing between an alternative and a broker security. A null
        /// alternative security changes nothing. A new pairing is added to m_securities. The return
        /// value is always the sec argument.
        /// </summary>
        private IDataSourceSecurity UpdateSecurity(IDataSourceTradePlace tp, IDataSourceSecurity sec, IDataSourceSecurity tradeSec,
            IDataSourceSecurity altSec)
        {
            if (altSec == null)
                return sec;

            var s = sec as SecurityWithAltSource;

            if (s == null)
            {
                s = new SecurityWithAltSource(this, tp)
                {
                    AltSecurity = altSec,
                    TradeSecurity = tradeSec
                };
                m_securities.Add(s);
            }
            else
            {
                // A known broker side is never replaced by null; the call only logs a warning and
                // leaves both links as they were.
                if (s.TradeSecurity != null && tradeSec == null)
                {
                    LoggerManager.Warn(s_log, "Invalid update security!");
                }
                else
                {
                    s.AltSecurity = altSec;
                    s.TradeSecurity = tradeSec;
                }
            }

            return sec;
        }

        #endregion

        /// <summary>
        /// Registers a broker security. Without an alternative source it is added directly.
        /// Otherwise it is linked to its alternative counterpart when the source knows one; when
        /// the source has none, UpdateSecurity changes nothing.
        /// </summary>
        protected void UpdateTradeSecurity(IDataSourceSecurity tradeSec)
        {
            Contract.Assert(!(tradeSec is SecurityWithAltSource));
            Contract.Assert(tradeSec.TradePlace != null);

            var altDs = GetAltDataSource();
            if (altDs == null)
            {
                m_securities.Add(tradeSec);
                return;
            }

            var altSecInfo = (ISecuritiesInfo)altDs;

            string altId = GetAltSecurityIdFromTradeSecurity(AltDataSourceTypeName, tradeSec);
            var altSec = altSecInfo.GetSecurityById(altId);

            // An existing wrapper is looked up by the alternative id when there is a counterpart,
            // and by the broker id otherwise.
            var candidateSec = GetSecurityById(altSec == null ? tradeSec.Id : altId);
            UpdateSecurity(tradeSec.TradePlace, candidateSec, tradeSec, altSec);
        }

        #region Helpers

        /// <summary>
        /// Finds the registered broker-side security for a candidate. The lookup goes through its
        /// linked wrapper when the alternative source knows a counterpart, and the result is
        /// unwrapped.
        /// </summary>
        protected IDataSourceSecurity GetTradeSecurity(IDataSourceSecurity tradeSecCandidate)
        {
            var altDs = GetAltDataSource();
            if (altDs == null)
            {
                return m_securities.GetSecurityById(tradeSecCandidate.Id);
            }

            var altSecInfo = (ISecuritiesInfo)altDs;

            string altId = GetAltSecurityIdFromTradeSecurity(AltDataSourceTypeName, tradeSecCandidate);
            var altSec = altSecInfo.GetSecurityById(altId);

            return CastToTradeSecurity(GetSecurityById(altSec == null ? tradeSecCandidate.Id : altId));
        }

        /// <summary>
        /// Returns the linked wrapper for a broker security when one exists under the mapped
        /// alternative id, and otherwise the broker security itself.
        /// </summary>
        protected IDataSourceSecurity GetSecurityByTradeSecurity(IDataSourceSecurity tradeSec)
        {
            var altDs = GetAltDataSource();
            if (altDs == null)
            {
                return tradeSec;
            }

            string altId = GetAltSecurityIdFromTradeSecurity(AltDataSourceTypeName, tradeSec);
            var s = GetSecurityById(altId);

            return s ?? tradeSec;
        }

        /// <summary>
        /// Re-links every known broker security to the current alternative source after a swap.
        /// Wrappers are unwrapped first, and empty broker sides are skipped.
        /// </summary>
        private void UpdateWholeSecurities()
        {
            // ToArray takes a snapshot, because UpdateTradeSecurity adds to m_securities while the
            // sequence is being walked.
            var tradeSecs = m_securities.ToArray().Select(sec => sec is SecurityWithAltSource ? ((SecurityWithAltSource)sec).TradeSecurity : sec).Where(sec => sec != null);
            tradeSecs.ForEach(UpdateTradeSecurity);
        }

        #endregion


        #region Overrided events

        /// <summary>
        /// After the trade cache is loaded, orders and trades are pointed at the linked wrappers.
        /// Entries whose security has no trade place are left unchanged.
        /// </summary>
        protected override void UpdateSecurityAfterTradeCacheLoad()
        {
            m_orders.Values.Where(ord => ord.Security.TradePlace != null).ForEach(ord => ord.Security = GetSecurityByTradeSecurity(ord.Security));
            m_trades.Values.Where(trd => trd.Security.TradePlace != null).ForEach(trd => trd.Security = GetSecurityByTradeSecurity(trd.Security));
        }

        #endregion

        #endregion

        /// <summary>
        /// Подписчик на данные, синхронизируемые из альтернативного источника данных.
        /// </summary>
        public interface IAltDataSubscriber
        {
            /// <summary>
            /// Подписка на события альтернативного источника данных.
            /// </summary>
            /// <param name="finInfo">Обновление фин-инфо.</param>
            /// <param name="tradeInfo">Обновление обезлич. сделок.</param>
            /// <param name="queueInfo">Обновление стакана лимитных заявок.</param>
            void Attach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo, NetQueueDelegate queueInfo);

            /// <summary>
            /// Отписка на события альтернативного источника данных.
            /// </summary>
            /// <param name="finInfo">Обновление фин-инфо.</param>
            /// <param name="tradeInfo">Обновление обезлич. сделок.</param>
            /// <param name="queueInfo">Обновление стакана лимитных заявок.</param>
            void Detach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo, NetQueueDelegate queueInfo);

            /// <summary>
            /// Вызывается при синхронизации обезличенных сделок.
            /// </summary>
            void AltSourceBlockTrade(ISecurityData data, TradeDataOperation operation, IEnumerable<ITrade> trades);

            /// <summary>
            /// Вызывается при синхронизации фин-инфо.
            /// </summary>
            void AltSourceFinInfo(ISecurityData data, FinInfo info);

            /// <summary>
            /// Вызывается при синхронизации стакана лимитных заявок.
            /// </summary>
            void AltSourceNetQueue(ISecurityData data, QueueDataOperation operation, IList<QueueData> queueElements);
        }


        /// <summary>
        /// Per-instrument data built on the alternative source's data. Fin-info and the order book
        /// come from MainData, which is the main data when set and the alternative data otherwise.
        /// Bars and trades always come from the alternative data, with their times shifted by the
        /// connector's offset.
        /// </summary>
        public sealed class AltSecurityData : SecDataSubscriptionHelper, IConnectableSecurityData
        {
            /// <summary>
            /// True once the main data has been attached; MainData falls back to the alternative
            /// data until then.
            /// </summary>
            public bool IsMainDataSet => m_mainData != null;

            public IConnectableSecurityData MainData
            {
                get
                {
                    return m_mainData ?? m_altData;
                }
                // Can be set only once, with a non-null value that is not another wrapper.
                set
                {
                    Contract.Assert(value != null, "value != null");
                    Contract.Assert(!(value is AltSecurityData), "value not AltSecurityData");
                    Contract.Assert(m_mainData == null, "m_mainData == null");
                    m_mainData = value;
                }
            }

            public IAltDataSubscriber TradeData
            {
                get
                {
                    return m_tradeData;
                }
                // Requires a non-null value. It is stored without subscribing, so it should be set
                // before the first Attach; Attach and Detach hook its handlers only when a kind of
                // data gains its first subscriber or loses its last one.
                set
                {
                    Contract.Assert(value != null, "Плохо, что (value == null)");
                    Contract.Assert(value is IAltDataSubscriber, "Плохо, что (value is not IAltDataSubscriber)");
                    m_tradeData = value;
                }
            }

            public IConnectableSecurityData AltData => m_altData;


            private readonly IConnectableSecurityData m_altData;

            private IConnectableSecurityData m_mainData;

            private IAltDataSubscriber m_tradeData;

            /// <summary>
            /// Created in the constructor with the wrapped security, so FinInfo is never null
            /// before the first update.
            /// </summary>
            volatile private FinInfo m_finInfo = new FinInfo();

            readonly private IDataSourceSecurity m_security;

            /// <summary>
            /// Источник данных с альтернативными данными.
            /// </summary>
            readonly private IAltMarketTimeDifference m_dataSource;

            /// <summary>
            /// The data source must implement both IAltMarketTimeDifference and IDataSource; the
            /// DataSource property relies on the second cast.
            /// </summary>
            public AltSecurityData(IConnectableSecurityData altData, IDataSourceSecurity security, IAltMarketTimeDifference ds)
            {
                Contract.Assert(altData != null, "altData != null");
                Contract.Assert(ds != null, "ds != null");
                Contract.Assert(ds is IDataSource, "ds is IDataSource");

                m_dataSource = ds;
                m_security = security;
                m_altData = altData;
                m_finInfo.Security = m_security;
            }

            /// <summary>
            /// Подписываемся на события.
            /// </summary>
            /// <param name="finInfo">Обработка финансовой информации.</param>
            /// <param name="tradeInfo">Обработка события новых сделок.</param>
            /// <param name="queueInfo">Обработка лимитной очереди.</param>
            public void Attach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo, NetQueueDelegate queueInfo)
            {
                // Subscriber flags are read before adding, so upstream handlers are hooked only
                // for the first subscriber of each kind. For example, a second Attach with a
                // fin-info handler only adds that handler locally.
                var hadFinInfoSubs = HasFinInfoSubscribers;
                var hadQueueSubs = HasQueueSubscribers;
                var hadTradesSubs = HasTradesSubscribers;

                if (finInfo != null)
                {
                    NewFinInfoEvent += finInfo;
                }

                if (tradeInfo != null)
                {
                    BlockTradeReceived += tradeInfo;
                }

                if (queueInfo != null)
                {
                    NetQueueEvent += queueInfo;
                }

                if (!hadFinInfoSubs && finInfo != null)
                {
                    MainData.Attach(NewFinInfo, null, null);

                    if (m_tradeData != null)
                        m_altData.Attach(m_tradeData.AltSourceFinInfo, null, null);
                }

                if (!hadQueueSubs && queueInfo != null)
                {
                    MainData.Attach(null, null, NetQueue);

                    if (m_tradeData != null)
                        m_altData.Attach(null, null, m_tradeData.AltSourceNetQueue);
                }

                // Trades arrive from two places, the alternative data and TradeData, and both go
                // through BlockTrade.
                if (!hadTradesSubs && tradeInfo != null)
                {
                    m_altData.Attach(null, BlockTrade, null);
                    m_tradeData?.Attach(null, BlockTrade, null);
                }
            }

            /// <summary>
            /// Отписываемся от событий.
            /// </summary>
            /// <param name="finInfo">Обработка финансовой информации.</param>
            /// <param name="tradeInfo">Обработка события новых сделок.</param>
            /// <param name="queueInfo">Обработка лимитной очереди.</param>
            public void Detach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo, NetQueueDelegate queueInfo)
            {
                if (finInfo != null)
                {
                    NewFinInfoEvent -= finInfo;
                }

                if (tradeInfo != null)
                {
                    BlockTradeReceived -= tradeInfo;
                }

                if (queueInfo != null)
                {
                    NetQueueEvent -= queueInfo;
                }

                // Flags are read after removing, so upstream handlers are unhooked only when the
                // last subscriber of a kind leaves, which mirrors Attach.
                var hasFinInfoSubs = HasFinInfoSubscribers;
                var hasQueueSubs = HasQueueSubscribers;
                var hasTradesSubs = HasTradesSubscribers;

                if (!hasFinInfoSubs)
                {
                    MainData.Detach(NewFinInfo, null, null);

                    if (m_tradeData != null)
                        m_altData.Detach(m_tradeData.AltSourceFinInfo, null, null);
                }

                if (!hasQueueSubs)
                {
                    MainData.Detach(null, null, NetQueue);

                    if (m_tradeData != null)
                        m_altData.Detach(null, null, m_tradeData.AltSourceNetQueue);
                }

                if (!hasTradesSubs)
                {
                    m_altData.Detach(null, BlockTrade, null);
                    m_tradeData?.Detach(null, BlockTrade, null);
                }
            }

            /// <summary>
            /// A zero offset means the source objects are returned without shifting.
            /// </summary>
            private bool IsNotZeroAltTimeDiff => m_dataSource.TimeDiffrenceWithAlt.Ticks != 0;

            /// <summary>
            /// Подгружаем бары в основной график.
            /// </summary>
            /// <param name="oldBars">Загруженные ранее бары.</param>
            /// <param name="startTime">Время начала графика.</param>
            /// <param name="endTime">Время окончания графика.</param>
            /// <param name="preferedInterval">Предпочтительный интервал для свечек.</param>
            /// <param name="maxBarsCount">Максимальное количество свечек.</param>
            /// <param name="asyncLoadHandler">Обработчик загрузки свечек.</param>
            /// <returns>Список загруженных свечек.</returns>
            public List<IDataBar> GetBars(List<IDataBar> oldBars, DateTime startTime, DateTime endTime, Interval preferedInterval, int maxBarsCount, NetBarsDelegate asyncLoadHandler)
            {
                // Bars returned by the call and bars delivered later to asyncLoadHandler, with this
                // wrapper as the sender, are shifted alike. Without a handler none is passed on.
                var result = m_altData.GetBars(oldBars, startTime, endTime, preferedInterval, maxBarsCount, asyncLoadHandler == null ? null : (data, newBars) => asyncLoadHandler(this, ShiftBars(newBars)));
                return ShiftBars(result);
            }

            private List<IDataBar> ShiftBars(List<IDataBar> result)
            {
                bool useShift = IsNotZeroAltTimeDiff;

                if (useShift)
                {
                    // Bars that are already LinkedDataBar are kept as they are, so their dates are
                    // not shifted twice. For example, with a 2 h offset a 10:00 bar is returned as
                    // a LinkedDataBar dated 12:00.
                    result = result.Select(bar => !(bar is LinkedDataBar)
                            ? (new LinkedDataBar(bar, bar.Date + m_dataSource.TimeDiffrenceWithAlt) as IDataBar)
                            : bar).ToList();
                }

                return result;
            }

            /// <summary>
            /// Обработать сделки, с учетом времени альтернативного и основного рынка.
            /// </summary>
            /// <param name="trades">сделки альтернативного рынка</param>
            /// <returns></returns>
            private IEnumerable<ITrade> ProcessTrades(IEnumerable<ITrade> trades)
            {
                // With a zero offset the incoming sequence is returned unchanged. Otherwise each
                // trade is copied as a Trade of this wrapper's security and shifted.
                bool useShift = IsNotZeroAltTimeDiff;
                if (useShift)
                {
                    var result = trades.Select(trade => new Trade { TradeNo = trade.TradeNo, Date = trade.Date, Price = trade.Price, Quantity = trade.Quantity, OpenInterest = trade.OpenInterest, Direction = trade.Direction, Security = m_security }).ToArray();
                    result.ForEach(trade => trade.Date += m_dataSource.TimeDiffrenceWithAlt);
                    trades = result;
                }
                return trades;
            }

            /// <summary>
            /// Возвращает сделки для графика по осциллятору.
            /// </summary>
            /// <param name="startTime">Время начала графика.</param>
            /// <param name="endTime">Время окончания графика.</param>
            /// <param name="maxTradesCount">Максимальное количество сделок.</param>
            /// <returns>Список сделок.</returns>
            public IEnumerable<ITrade> GetTrades(DateTime startTime, DateTime endTime, int maxTradesCount)
            {
                // Trades are always read from the alternative data, whichever data MainData is.
                var trades = m_altData.GetTrades(startTime, endTime, maxTradesCount);
                return ProcessTrades(trades);
            }

            /// <summary>
            /// Re-stamps fin-info for this wrapper. Info about a different security is cloned,
            /// shifted by the offset when it is non-zero, and given this wrapper's security. Info
            /// that already names this security is stored as it is.
            /// </summary>
            private void NewFinInfo(ISecurityData data, FinInfo info)
            {
                if (!object.Equals(info.Security, m_security))
                {
                    var fi = (FinInfo)info.Clone();
                    bool useShift = IsNotZeroAltTimeDiff;
                    if (useShift)
                    {
                        fi.LastUpdate += m_dataSource.TimeDiffrenceWithAlt;
                        fi.LastTradeUpdate = fi.LastTradeUpdate + m_dataSource.TimeDiffrenceWithAlt;
                    }
                    fi.Security = m_security;

                    m_finInfo = fi;
                }
                else
                {
                    m_finInfo = info;
                }

                // Subscribers always receive this wrapper as the sender, whichever source produced
                // the update.
                FireFinInfoEvent(this, m_finInfo);
            }

            private void BlockTrade(ISecurityData data, TradeDataOperation operation, IEnumerable<ITrade> trades)
            {
                // A null trade list passes through as null. Otherwise the processed trades are
                // cast to IList.
                var resultTrades = trades == null ? null : (IList<ITrade>)ProcessTrades(trades);

                // Local subscribers are notified first, then TradeData if one is set.
                FireTradeEvent(this, operation, resultTrades);

                m_tradeData?.AltSourceBlockTrade(this, operation, resultTrades);
            }

            /// <summary>
            /// Order book updates are forwarded without any time shift, with this wrapper as the
            /// sender.
            /// </summary>
            private void NetQueue(ISecurityData data, QueueDataOperation operation, IList<QueueData> queueElements)
            {
                FireQueueEvent(this, operation, queueElements);
            }

            public FinInfo FinInfo
            {
                get { return m_finInfo; }
            }

            public IDataSource DataSource
            {
                get { return (IDataSource)m_dataSource; }
            }

            public IDataSourceSecurity Security
            {
                get { return m_security; }
            }

            /// <summary>
            /// Delegated to the alternative data only, whichever data MainData is; the three
            /// methods below behave the same way.
            /// </summary>
            public void ClearTempData(Interval interval, DateTime dateReload)
            {
                m_altData.ClearTempData(interval, dateReload);
            }

            public void OnAfterConnect()
            {
                m_altData.OnAfterConnect();
            }

            public void OnAfterDisconnect()
            {
                m_altData.OnAfterDisconnect();
            }
        }
    }
}
