/*
 * The pretrade plug-in, found through IPluginManager: the accounts with their filter trees, the
 * money data of a security, message templates by id, and a notice when the settings change.
 */
using System;
using System.Collections.Generic;
using BraneTro.DataSource;

namespace BraneTro.DataCommon.Pretrade
{
    public interface IPretradeManager
    {
        List<PretradeAccount> Accounts { get; }

        ISecurityData FindMoneyData(BaseData data);

        /// <summary>
        /// A composite-format template (for example "{0}: {1}") or a message text.
        /// </summary>
        string GetMessage(string id);

        event EventHandler PretradeSettingsChanged;
    }
}
