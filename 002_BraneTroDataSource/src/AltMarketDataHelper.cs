/*
 * Pairs a main trading source with an optional alternative market-data source, keeps their
 * connection states in step and builds combined securities from the two. The trading source must
 * also be an IDataSource, IConnectable, MarketDataHelper and ConnectableHelper; the constructor
 * asserts this, and the code relies on it through its casts. UpdateAltSource swaps the alternative
 * source on a background worker, detaching and reattaching its state, trade and account events,
 * then asks for all securities to be rebuilt. The two connection-state handlers share
 * m_isMainDsReady and AltDataSourceWasConnected to decide the state reported by the main source
 * and whether the alternative source should be connected or disconnected. Mapping methods check
 * the alternative type name, forward to the trading source, and combine the results into
 * SecurityWithAltSource pairs that are registered back into the trading source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BraneTro.DataCommon;
using BraneTro.DataSource.Entity;
using BraneTro.Logging;
using BraneTro.Utils;
using BraneTro.DataSource;
using System.Collections.Generic;
using static BraneTro.DataSource.AltMarketDataHelper;
using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Помощник для работы совмещенных дата-провайдеров с альтернативной историей.
    /// Если не указан альтернативный провайдер - сохраняются все его функции
    /// </summary>
    public class AltMarketDataHelper : IAltMarketDataMapper, IDataSourceWithAltMarketData, IAltMarketTimeDifference
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<AltMarketDataHelper>();

        /// <summary>
        /// The main source; every mapping call and every reported connection state goes through it.
        /// </summary>
        private readonly IAltMarketDataMapper m_tradeDataSource;
        /// <summary>
        /// Volatile because it is replaced on a background worker in UpdateAltSource and read by
        /// the event handlers.
        /// </summary>
        private volatile IDataSource m_altDataSource;
        /// <summary>
        /// Set only by the main-source handler; the alternative-source handler reads it to decide
        /// whether the main source may be reported Ready.
        /// </summary>
        private bool m_isMainDsReady;

        /// <summary>
        /// Records whether the alternative source was already connected on its own;
        /// ProcessDisconnectFromAlt disconnects it only while this is false.
        /// </summary>
        private volatile bool m_altDataSourceWasConnected;
        private bool AltDataSourceWasConnected
        {
            get => m_altDataSourceWasConnected;
            // Writes that do not change the value are ignored, so only real transitions are
            // logged.
            set
            {
                var prevState = m_altDataSourceWasConnected;
                if (prevState == value)
                    return;
                m_altDataSourceWasConnected = value;
                LoggerManager.Debug(s_log, "[{Dsname}] Changing AltDataSourceWasConnected from '{prevState}' to '{State}'.", ((IDataSource)m_tradeDataSource).Name, prevState, value);
            }
        }

        /// <summary>
        /// Main server-time shift minus the alternative one; for example, 3 h minus 2 h gives 1 h.
        /// Reset to zero at the start of ProcessAltConnect.
        /// </summary>
        public TimeSpan TimeDiffrenceWithAlt { get; private set; }


        /// <summary>
        /// The alternative source given here gets no state subscription; only UpdateAltSource
        /// attaches AltDataSourceOnConnectionStateChanged.
        /// </summary>
        public AltMarketDataHelper(IAltMarketDataMapper tradeSource, IDataSource altDataSource)
        {
            Contract.Assert(tradeSource != null);
            Contract.Assert(tradeSource is IDataSource);
            Contract.Assert(tradeSource is IConnectable);
            Contract.Assert(tradeSource is MarketDataHelper);
            Contract.Assert(tradeSource is ConnectableHelper);
            
            m_tradeDataSource = tradeSource;
            m_altDataSource = altDataSource;

            DsUtils.DebugFormatOnly(s_log, "[{0}.AltMarketDataHelper] AltDataSourceWasConnected:{1}", ((IDataSource)m_tradeDataSource).Name, AltDataSourceWasConnected);
            ((IConnectable)m_tradeDataSource).ConnectionStateChanged += MainDataSourceOnConnectionStateChanged;
        }

        #region IDataSourceWithAltMarketData
        public IDataSource AltDataSource => m_altDataSource;

        public string AltDataSourceTypeName
        {
            get => m_tradeDataSource.AltDataSourceTypeName;
            set => m_tradeDataSource.AltDataSourceTypeName = value;
        }

        public bool IsThisAltDataSourceSupported(string typeName)
        {
            return m_tradeDataSource.IsThisAltDataSourceSupported(typeName);
        }

        public IEnumerable<string> GetAltDataSourcesSupported()
        {
            return m_tradeDataSource.GetAltDataSourcesSupported();
        }

        /// <summary>
        /// This and the following mapping methods reject an unsupported alternative type name with
        /// ArgumentException before forwarding to the trading source.
        /// </summary>
        public string GetAltTradePlaceId(string altDsTypeName, string tpId)
        {
            CheckAltDataSourceName(altDsTypeName);

            return m_tradeDataSource.GetAltTradePlaceId(altDsTypeName, tpId);
        }

        public string GetTradePlaceFromAltId(string altDsTypeName, string altTpId, ActiveType altSecType)
        {
            CheckAltDataSourceName(altDsTypeName);

            return m_tradeDataSource.GetTradePlaceFromAltId(altDsTypeName, altTpId, altSecType);
        }

        public string GetTradeSymbolFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity)
        {
            CheckAltDataSourceName(altDsTypeName);

            return m_tradeDataSource.GetTradeSymbolFromAltSecurity(altDsTypeName, altSecurity);
        }

        public string GetAltSecurityIdFromTradeSecurity(string altDsTypeName, IDataSourceSecurity tradeSecurity)
        {
            CheckAltDataSourceName(altDsTypeName);

            return m_tradeDataSource.GetAltSecurityIdFromTradeSecurity(altDsTypeName, tradeSecurity);
        }

        public string GetTradeSecurityIdFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity)
        {
            CheckAltDataSourceName(altDsTypeName);

            return m_tradeDataSource.GetTradeSecurityIdFromAltSecurity(altDsTypeName, altSecurity);
        }

        #endregion // IDataSourceWithAltMarketData

        /// <summary>
        /// Throws ArgumentException if the trading source does not list the given type name among
        /// its supported alternative sources.
        /// </summary>
        protected void CheckAltDataSourceName(string altDsTypeName)
        {
            if (!m_tradeDataSource.IsThisAltDataSourceSupported(altDsTypeName))
                throw new ArgumentException("Don't supported " + altDsTypeName + " datasource!", nameof(altDsTypeName));
        }

        private DSConnectionState TradeConnectionState => ((IConnectable)m_tradeDataSource).ConnectionState;

        /// <summary>
        /// Does nothing when both the new name and the current source are null, and does no
        /// background work when the name matches the current source.
        /// </summary>
        public void UpdateAltSource(string altDsName)
        {
            if (altDsName != null || m_altDataSource != null)
            {
                if (m_altDataSource != null && m_altDataSource.Name == altDsName)
                {
                    // Same source as before: only the stored type name is restored, and the event
                    // subscriptions are left as they are.
                    var dataSourceTypeName = m_altDataSource.GetType().Name;
                    LoggerManager.Debug(s_log, "[{0}] Restoring AltDataSourceTypeName '{1}' for provider '{2}'.", ((IDataSource)m_tradeDataSource).Name, dataSourceTypeName, altDsName);
                    AltDataSourceTypeName = dataSourceTypeName;
                    return;//alt sources there is ok
                }

                // The lookup blocks on a task result, so the swap runs on a long-running worker
                // instead of the caller's thread.
                AppUtils.QueueUserWorkItem(() =>
                {
                    // The loop makes a single pass; each break only ends the swap early, and
                    // rebuilding the securities afterwards always runs.
                    while (true)
                    {
                        LoggerManager.Debug(s_log, "[{0}] Alternative provider '{1}' is initializing.", ((IDataSource)m_tradeDataSource).Name, altDsName);

                        var tradeSubscriber = m_tradeDataSource as IAltSourceTradeSubscriber;

                        // Handlers are removed from the old source first so it stops driving this
                        // helper's state and trade callbacks.
                        if (m_altDataSource != null)
                        {
                            ((IConnectable)m_altDataSource).ConnectionStateChanged -= AltDataSourceOnConnectionStateChanged;
                            if ((tradeSubscriber != null) && (m_altDataSource is IPortfolioSource))
                            {
                                ((ITradeSource)m_altDataSource).DetachTradeEvents(tradeSubscriber.AltSourceOrderCreated, tradeSubscriber.AltSourceNewTrade, tradeSubscriber.AltSourceOperationInfo);
                                ((IPortfolioSource)m_altDataSource).DetachAccountEvents(tradeSubscriber.AltSourceAccountAdded, tradeSubscriber.AltSourceBalance);
                            }
                        }

                        // A null or empty name detaches and drops the old source.
                        if (string.IsNullOrEmpty(altDsName))
                        {
                            m_altDataSource = null;
                            break;
                        }

                        IDataSourceManager manager = Locator.Current.GetInstance<IDataSourceManager>();
                        var dsAsync = manager.GetAsync(altDsName);
                        var ds = dsAsync.Result;

                        // A source that is not IConnectable becomes null here, and is then neither
                        // subscribed to nor named.
                        m_altDataSource = (IDataSource)(ds as IConnectable);
                        // A type the trading source does not support is dropped and the stored
                        // type name is cleared.
                        if (m_altDataSource != null && !IsThisAltDataSourceSupported(m_altDataSource.GetType().Name))
                        {
                            m_altDataSource = null;

                            AltDataSourceTypeName = null;
                            break;
                        }

                        if (m_altDataSource != null)
                        {
                            AltDataSourceTypeName = m_altDataSource.GetType().Name;
                        }

                        if (m_altDataSource != null)
                        {
                            ((IConnectable)m_altDataSource).ConnectionStateChanged += AltDataSourceOnConnectionStateChanged;
                            // Trade and account events are forwarded only when the trading source
                            // subscribes to them and the new source is a portfolio source.
                            if ((tradeSubscriber != null) && (m_altDataSource is IPortfolioSource))
                            {
                                ((ITradeSource)m_altDataSource).AttachTradeEvents(tradeSubscriber.AltSourceOrderCreated, tradeSubscriber.AltSourceNewTrade, tradeSubscriber.AltSourceOperationInfo);
                                ((IPortfolioSource)m_altDataSource).AttachAccountEvents(tradeSubscriber.AltSourceAccountAdded, tradeSubscriber.AltSourceBalance);
                            }
                        }

                        break;
                    }
                    LoggerManager.Debug(s_log, "[{0}] Alternative provider '{1}' is initialized.", ((IDataSource)m_tradeDataSource).Name, altDsName);

                    // Runs after every swap, including one that ends with no alternative source,
                    // so the combined securities match the current pairing.
                    UpdateWholeSecurities();
                }, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Maps the main source's state to the state it publishes, taking the alternative source
        /// into account, and writes that state back to the main source.
        /// </summary>
        private void MainDataSourceOnConnectionStateChanged(IConnectable mainDs, DSConnectionState oldState, DSConnectionState newState)
        {
            if (oldState == newState)
                return;

            var state = newState;
            var connectAlt = false;
            switch (state)
            {
                case DSConnectionState.Disconnected:
                    // On disconnect, remembers whether the alternative source was ready so that a
                    // later non-connected state does not disconnect a source that was already
                    // running.
                    m_isMainDsReady = false;
                    if (m_altDataSource != null)
                    {
                        var alt = (IConnectable)m_altDataSource;
                        AltDataSourceWasConnected = alt.IsReady;
                    }
                    LoggerManager.Info(s_log, "[{0}] State of the MAIN provider is changing to '{1}'. AltDataSourceWasConnected:{2}", ((IDataSource)m_tradeDataSource).Name, state, AltDataSourceWasConnected);
                    break;
                case DSConnectionState.Ready:
                    {
                        m_isMainDsReady = true;
                        if (m_altDataSource != null)
                        {
                            var alt = (IConnectable)m_altDataSource;
                            if (!alt.IsReady)
                            {
                                // The main source is ready but the alternative one is not, so the
                                // main source is reported as Reconecting until the alternative
                                // connects in the background, started once that state is written.
                                state = DSConnectionState.Reconecting;
                                AltDataSourceWasConnected = false;
                                connectAlt = true;
                            }
                            else
                            {
                                AltDataSourceWasConnected = true;
                                // Both are ready now, so the time offset is taken at once; for
                                // example, a main shift of +3 h and an alternative shift of +2 h
                                // store +1 h.
                                TimeDiffrenceWithAlt = ((ConnectableHelper)m_tradeDataSource).ServerTimeLocalShift - alt.ServerTimeLocalShift;
                            }
                        }
                        LoggerManager.Info(s_log, "[{0}] State of the MAIN provider is changing to '{1}'. AltDataSourceWasConnected:{2}", ((IDataSource)m_tradeDataSource).Name, state, AltDataSourceWasConnected);
                        break;
                    }
                case DSConnectionState.Reconecting:
                    {
                        break;
                    }
                default:
                    {
                        // Any other state marks the main source as not ready; the alternative
                        // source is disconnected only if the helper connected it and the new state
                        // is not a connected one.
                        m_isMainDsReady = false;
                        LoggerManager.Info(s_log, "[{0}] State of the MAIN provider is changing to '{1}'. AltDataSourceWasConnected:{2}", ((IDataSource)m_tradeDataSource).Name, state, AltDataSourceWasConnected);
                        if (!AltDataSourceWasConnected && !ConnectableHelper.IsConnectedState(state))
                        {
                            AppUtils.QueueUserWorkItem(ProcessDisconnectFromAlt, TaskCreationOptions.LongRunning);
                        }
                        break;
                    }
            }

            ((ConnectableHelper)m_tradeDataSource).ConnectionState = state;
            if (connectAlt)
                AppUtils.QueueUserWorkItem(ProcessAltConnect, TaskCreationOptions.LongRunning);

            // AfterAltSourceConnected is called only when both sources are ready at the end of
            // this handler.
            if (state == DSConnectionState.Ready)
                if (m_altDataSource != null && ((IConnectable)m_altDataSource).IsReady)
                    m_tradeDataSource.AfterAltSourceConnected();
        }

        /// <summary>
        /// Reacts to alternative-source state changes and may override the state reported by the
        /// main source.
        /// </summary>
        private void AltDataSourceOnConnectionStateChanged(IConnectable altDs, DSConnectionState oldState, DSConnectionState newState)
        {
            if (!ConnectableHelper.IsConnectedState(newState))
            {
                // Losing the alternative source turns a ready main source into Reconecting.
                if (((IConnectable)m_tradeDataSource).IsReady)
                    ((ConnectableHelper)m_tradeDataSource).ConnectionState = DSConnectionState.Reconecting;

                AppUtils.QueueUserWorkItem(() =>
                {
                    // Waits 15 seconds, then reconnects the alternative source unless the main
                    // source has been disconnected meanwhile or the alternative was dropped.
                    Thread.Sleep(15_000);
                    if (!((IConnectable)m_tradeDataSource).IsDisconnectedState)
                        (m_altDataSource as IConnectable)?.Connect();
                }, TaskCreationOptions.LongRunning);
            }

            // The main source returns to Ready only if it was itself ready; otherwise the
            // main-source handler finishes the switch when it becomes ready.
            if (((IConnectable)m_altDataSource).IsReady)
            {
                if (m_isMainDsReady)
                {
                    ((ConnectableHelper)m_tradeDataSource).ConnectionState = DSConnectionState.Ready;
                    m_tradeDataSource.AfterAltSourceConnected();
                }
            }
        }

        /// <summary>
        /// Runs on a background worker from the Ready branch; it stores whether the alternative
        /// source was already connected, connects it if not, then takes the time offset.
        /// </summary>
        private void ProcessAltConnect()
        {
            TimeDiffrenceWithAlt = TimeSpan.Zero;

            if (m_altDataSource == null)
                return;

            var alt = (IConnectable)m_altDataSource;
            LoggerManager.Info(s_log, "[{0}] Connect to alternative provider '{1}'. Current alt status is '{2}'", ((IDataSource)m_tradeDataSource).Name, m_altDataSource.Name, alt.ConnectionState);

            var isConnected = alt.IsConnected;
            if (isConnected != AltDataSourceWasConnected)
            {
                LoggerManager.Info(s_log, "[{0}] Changing flag AltDataSourceWasConnected from {1} to {2}", ((IDataSource)m_tradeDataSource).Name, AltDataSourceWasConnected, isConnected);
                AltDataSourceWasConnected = isConnected;
            }

            if (!AltDataSourceWasConnected)
            {
                alt.Connect();
            }

            // Taken right after Connect returns, so it uses whatever server shift the alternative
            // source reports at that moment.
            TimeDiffrenceWithAlt = ((IConnectable)m_tradeDataSource).ServerTimeLocalShift - alt.ServerTimeLocalShift;
        }

        /// <summary>
        /// Disconnects only an alternative source that is connected and was not already connected
        /// before the helper stepped in.
        /// </summary>
        private void ProcessDisconnectFromAlt()
        {
            if (m_altDataSource != null && !AltDataSourceWasConnected)
            {
                if (((IConnectable)m_altDataSource).IsConnected)
                {
                    LoggerManager.Info(s_log, "[{0}] Disconnect from alternative provider {1}. AltDataSourceWasConnected:{2}", ((IDataSource)m_tradeDataSource).Name, m_altDataSource.Name, AltDataSourceWasConnected);
                    ((IConnectable)m_altDataSource).Disconnect();
                }
            }
        }

        #region IAltMarketDataMapper

        #region with security
        /// <summary>
        /// This helper's own notification does nothing; the handlers call the trading source's
        /// AfterAltSourceConnected instead.
        /// </summary>
        public void AfterAltSourceConnected()
        {
        }

        /// <summary>
        /// Добавить новую пару сущностей (альтернативная+основная)
        /// </summary>
        public void AddSecurityWithAltSource(SecurityWithAltSource secWithAltSource)
        {
            m_tradeDataSource.AddSecurityWithAltSource(secWithAltSource);
        }

        public void UpdateWholeSecurities()
        {
            m_tradeDataSource.UpdateWholeSecurities();
        }

        #endregion // with security

        #region some methods

        /// <summary>
        /// Creates or updates a pair. A null altSec returns the old value unchanged, a non-pair old
        /// value yields a new pair that is not registered here, and an existing pair is changed in
        /// place and returned.
        /// </summary>
        public IDataSourceSecurity UpdateSecurity(IDataSourceTradePlace tp, IDataSourceSecurity oldSecWithAlt, IDataSourceSecurity tradeSec, IDataSourceSecurity altSec)
        {
            if (altSec == null)
                return oldSecWithAlt;

            var es = oldSecWithAlt as SecurityWithAltSource;
            if (es == null)
            {
                es = new SecurityWithAltSource(m_altDataSource, tp) { AltSecurity = altSec, TradeSecurity = tradeSec };
                return es;
            }

            // A null trade security would erase a known trade link, so the pair is left as it is
            // and a warning is logged.
            if ((es.TradeSecurity != null) && (tradeSec == null))
            {
                LoggerManager.Warn(s_log, "Invalid update security for '{0}'! '{1}':'{2}'", oldSecWithAlt, es.TradeSecurity, altSec);
            }
            else
            {
                es.AltSecurity = altSec;
                es.TradeSecurity = tradeSec;
            }

            return oldSecWithAlt;
        }

        /// <summary>
        /// Without an alternative source the trade security is returned unchanged; otherwise the
        /// existing pair is found by the alternative id when an alternative security exists, or by
        /// the trade id when it does not.
        /// </summary>
        public IDataSourceSecurity UpdateTradeSecurity(IDataSourceSecurity tradeSec)
        {
            Contract.Assert(!(tradeSec is SecurityWithAltSource));
            Contract.Assert(tradeSec.TradePlace != null);

            if (m_altDataSource == null)
            {
                return tradeSec;
            }

            var altSecId = GetAltSecurityIdFromTradeSecurity(AltDataSourceTypeName, tradeSec);
            IDataSourceSecurity altSec = m_altDataSource.GetSecurityById(altSecId);
            IDataSourceSecurity oldSecWithAlt = GetSecurityById(altSec == null ? tradeSec.Id : altSecId);

            IDataSourceSecurity res = UpdateSecurity(tradeSec.TradePlace, oldSecWithAlt, tradeSec, altSec);

            // For an option paired with an alternative security, its underlying is paired too, one
            // level deep, and attached as the pair's base security.
            if (ActiveTypeHelper.IsOption(tradeSec.ActiveType) && tradeSec.BaseSecurity != null && res is SecurityWithAltSource && !(tradeSec.BaseSecurity is SecurityWithAltSource))
            {
                Contract.Assert(tradeSec.BaseSecurity.BaseSecurity == null, "Если будут выстраиваться более длинные цепочки, нужно подумать о предотвращении циклов?"); 

                IDataSourceSecurity baseSec = UpdateTradeSecurity(tradeSec.BaseSecurity);
                if (baseSec != null && baseSec is SecurityWithAltSource)
                {
                    AddSecurityWithAltSource((SecurityWithAltSource)baseSec);
                    ((SecurityWithAltSource)res).BaseSecurity = baseSec;
                }
            }

            return res;
        }

        /// <summary>
        /// Looks in the trading source first; on a miss, builds a pair from the alternative
        /// security with the same id, registers it, and asks the trading source again by that id.
        /// </summary>
        private IDataSourceSecurity GetSecurityById(string id)
        {
            var sec = ((ISecuritiesInfo)m_tradeDataSource).GetSecurityById(id);
            if (sec == null && m_altDataSource != null)
            {
                IDataSourceSecurity altSec = m_altDataSource.GetSecurityById(id);
                if (altSec != null)
                {
                    var tradePlaceId = GetTradePlaceFromAltId(AltDataSourceTypeName, altSec.TradePlace.Id, altSec.ActiveType);
                    IDataSourceTradePlace tp = ((MarketDataHelper)m_tradeDataSource).GetTradePlaceById(tradePlaceId);
                    var s = UpdateSecurity(tp, null, null, altSec);
                    if (s is SecurityWithAltSource)
                        m_tradeDataSource.AddSecurityWithAltSource((SecurityWithAltSource)s);

                    sec = ((ISecuritiesInfo)m_tradeDataSource).GetSecurityById(id);
                }
            }

            return sec;
        }

        /// <summary>
        /// Lazy iterator: nothing is looked up or registered until the result is enumerated, and
        /// each item is handled as it is yielded.
        /// </summary>
        public IEnumerable<IDataSourceSecurity> ProcessAltSecurities(IEnumerable<IDataSourceSecurity> altSecs, IDataSourceTradePlace tp)
        {
            foreach (var altSec in altSecs)
            {
                IDataSourceSecurity sec = GetSecurityById(altSec.Id);
                var tradePlace = tp;
                if (tradePlace == null)
                {
                    // With no trade place given, each item's place is mapped from its alternative
                    // trade place and security type.
                    var mainTpId = GetTradePlaceFromAltId(AltDataSourceTypeName, altSec.TradePlace.Id, altSec.ActiveType);
                    tradePlace = ((MarketDataHelper)m_tradeDataSource).GetTradePlaceById(mainTpId);
                }

                var tradeSecId = GetTradeSecurityIdFromAltSecurity(AltDataSourceTypeName, altSec);
                var tradeSec = GetSecurityById(tradeSecId);
                // A pair found for the trade id is unwrapped to its trade security, so pairs never
                // nest.
                if (tradeSec is SecurityWithAltSource)
                {
                    var secWithAlt = tradeSec as SecurityWithAltSource;
                    Contract.Assert(!(secWithAlt.TradeSecurity is SecurityWithAltSource), "Плохо, что (secWithAlt.TradeSecurity is SecurityWithAltSource)");
                    tradeSec = secWithAlt.TradeSecurity;
                }

                sec = UpdateSecurity(tradePlace, sec, tradeSec, altSec);

                // Each new or updated pair is registered with the trading source before it is
                // yielded.
                if (sec is SecurityWithAltSource)
                    m_tradeDataSource.AddSecurityWithAltSource((SecurityWithAltSource)sec);

                yield return sec;
            }
        }
        #endregion // some methods
        #endregion // IAltMarketDataMapper
    }
}
