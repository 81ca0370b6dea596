/*
 * Keeps one pretrade watcher per account of a portfolio source and passes order checks to it. The
 * constructor hooks account additions and connection changes. A new account gets a watcher only
 * when the pretrade plugin lists a matching executing account for this source. Reconnecting or
 * changed pretrade settings dispose all watchers and rebuild them from the source's current
 * accounts. The watcher list and the lazily fetched plugin share one lock, which is re-entered
 * because rebuilding calls the account handler while holding it.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using BraneTro.DataCommon;
using BraneTro.DataCommon.Plugin;
using BraneTro.DataCommon.Pretrade;
using BraneTro.Logging;
using BraneTro.Notification;
using BraneTro.Utils;

namespace BraneTro.DataSource.Pretrade
{
    public class PretradeHelper
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<PretradeHelper>();

        private readonly IPortfolioSource m_ds;
        /// <summary>
        /// Null until the pretrade plugin is found; the PretradeManager property resolves it on
        /// first use.
        /// </summary>
        private IPretradeManager m_ptm;

        private readonly List<PretradeAccountWatcher> m_watchers = new List<PretradeAccountWatcher>();
        private readonly object m_lock = new object();

        public PretradeHelper(IPortfolioSource ds)
        {
            m_ds = ds;
            m_ds.AttachAccountEvents(AccountAddedHandler, null);
            m_ds.ConnectionStateChanged += DSOnConnectionStateChanged;
        }

        internal IPortfolioSource DataSource => m_ds;

        private IPretradeManager PretradeManager
        {
            get
            {
                // While the plugin stays unavailable, the lookup repeats on each access; the
                // settings handler is attached once, when the first non-null instance is stored,
                // and the accounts added before then get their watchers.
                lock (m_lock)
                {
                    if (m_ptm == null)
                    {
                        m_ptm = GetInstance();
                        if (m_ptm != null)
                        {
                            m_ptm.PretradeSettingsChanged += OnPretradeSettingsChanged;
                            Reinitialize();
                        }
                    }
                }

                return m_ptm;
            }
        }

        private void DSOnConnectionStateChanged(IConnectable ds, DSConnectionState oldState, DSConnectionState newState)
        {
            if (newState == DSConnectionState.Connected)
            {
                Reinitialize();
            }
        }

        private void OnPretradeSettingsChanged(object sender, EventArgs eventArgs)
        {
            Reinitialize();
        }

        private void Reinitialize()
        {
            lock (m_lock)
            {
                // Each old watcher is disposed before the list is cleared, then the list is
                // refilled through the same handler that serves newly added accounts.
                m_watchers.ForEach(w => w.Dispose());
                m_watchers.Clear();
                m_ds.Accounts.ForEachToArray(acc => AccountAddedHandler(m_ds, acc));
            }

            LoggerManager.Info(s_log, "[PreTrade] Pretrade settings is changed. Watchers = {0}. ", m_watchers.Count);
        }

        public void CheckOrder(IDataSourceSecurity security, Account account, OrderType type, bool isBuy, double price,
            double quantity, ICommentInfoWithPortfolio comment)
        {
            var ptm = PretradeManager;
            // Without the plugin or an account, the order goes through unchecked; an account with
            // no watcher is likewise only logged.
            if (null == ptm || null == account)
                return;

            var watcher = FindWatcher(account);
            if (null != watcher)
            {
                LoggerManager.Debug(s_log, "[PreTrade] Watcher is found for {0}", account.Name);
                watcher.CheckOrder(security, type, isBuy, price, quantity, comment);
            }
            else
            {
                LoggerManager.Debug(s_log, "[PreTrade] Watcher isn't found for {0}", account.Name);
            }
        }

        private void AccountAddedHandler(IPortfolioSourceBase data, Account info)
        {
            var ptm = PretradeManager;
            if (null == ptm || null == info)
                return;

            // есть ли уже такой аккаунт в watcher-ах
            var watcher = FindWatcher(info);

            if (null == watcher)
            {
                lock (m_lock)
                {
                    // An account matches when its provider name equals this source's name, it is
                    // flagged for execution and its name equals the account Id; with no match, no
                    // watcher is created.
                    var acc = ptm.Accounts?.Find(
                        pa => pa.ProviderName == m_ds.Name && pa.IsExecute && pa.Name == info.Id);

                    if (null != acc)
                    {
                        m_watchers.Add(new PretradeAccountWatcher(ptm, m_ds, info, acc));
                    }
                }
            }
        }

        private PretradeAccountWatcher FindWatcher(Account info)
        {
            lock (m_lock)
            {
                // The static Equals also handles a watcher whose account is null without throwing.
                return m_watchers.Find(w => Equals(w.Account, info));
            }
        }

        public static IPretradeManager GetInstance()
        {
            // Null while the host has no plug-in manager or no pretrade plug-in, as the callers expect.
            return Locator.Current?.GetInstance<IPluginManager>()?.GetPlugin<IPretradeManager>();
        }

        internal static void MakePretradeError(string msg, string accId)
        {
            var pm = GetInstance();
            // The localized template gets the account Id as argument 0 and the detail as argument
            // 1. The detail reaches only the notification, while the thrown exception carries a
            // general localized message, so this method never returns normally.
            msg = string.Format(pm.GetMessage("PretradeErrorWithAcc"), accId, msg);
            Locator.Current.GetInstance<INotificator>().NotifyApplicationMessage(
                NotificationType.Error, msg, "Plugins", 1700);
            throw new PretradeException(pm.GetMessage("PretradeOrderError"));
        }
    }
}
