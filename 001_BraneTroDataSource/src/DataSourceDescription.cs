/*
 * Attribute placed on a data provider class to describe it. It holds a fixed internal name, an
 * optional localized display name, grouping under a group name, and flags for visibility and
 * supported features. Subclasses of the tagged class inherit it.
 */
using System;

namespace BraneTro.DataSource
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DataSourceDescription : Attribute
    {
        /// <summary>
        /// The group name defaults to the provider name.
        /// </summary>
        public DataSourceDescription(string name, bool grouping = false)
            : this(name, grouping, name)
        {
        }

        public DataSourceDescription(string name, bool grouping, string groupName)
        {
            Name = name;
            Grouping = grouping;
            GroupName = groupName;
            // By default a provider is visible, doesn't hold orders overnight, doesn't support
            // password change, and requires a key. IsShowCachedSecuritiesSupported and
            // IsCryptoProvider default to false.
            Invisible = false;
            IsOrderHoldOvernight = false;
            IsChangePasswordSupported = false;
            IsKeyRequired = true;
        }

        /// <summary>
        /// Должно совпадать с именем класса провайдера, не локализовывается.
        /// Примеры значений: "IQFeedDataSource", "PairedWithStockDataSource"
        /// </summary>
        public string Name
        {
            get; private set;
        }

        /// <summary>
        /// Локализованное имя провайдера, пользователь в настройках работает с этим именем.
        /// </summary>
        public string ProviderName
        {
            // Neither constructor sets it, so it stays null unless assigned where the attribute is
            // applied.
            get;
            set;
        }

        /// <summary>
        /// Grouping and GroupName are fixed by the constructor and can't be set as named attribute
        /// arguments.
        /// </summary>
        public bool Grouping
        {
            get; private set;
        }

        public string GroupName
        {
            get; private set;
        }

        public bool Invisible
        {
            get; set;
        }

        public bool IsOrderHoldOvernight
        {
            get; set;
        }

        public bool IsChangePasswordSupported
        {
            get; set;
        }

        public bool IsShowCachedSecuritiesSupported
        {
            get; set;
        }

        public bool IsKeyRequired
        {
            get; set;
        }

        public bool IsCryptoProvider
        {
            get; set;
        }
    }
}
