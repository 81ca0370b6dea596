/*
 * Marks a provider class with a display name, group and sort order, and a class may carry several
 * of these. The constructor fixes those three and starts the entry as enabled, online and without
 * a broker image. Only BrokerImageName, IsEnabled and IsOffline can be changed afterwards, for
 * example as named arguments.
 */
using System;

namespace BraneTro.DataSource
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProviderDescriptionAttribute : Attribute
    {
        public ProviderDescriptionAttribute(string providerName, string groupName, int order)
        {
            ProviderName = providerName;
            GroupName = groupName;
            BrokerImageName = null;
            Order = order;
            IsEnabled = true;
            IsOffline = false;
        }

        public string GroupName
        {
            get;
            private set;
        }

        public string ProviderName
        {
            get;
            private set;
        }

        public string BrokerImageName
        {
            get;
            set;
        }

        public int Order
        {
            get;
            private set;
        }

        public bool IsEnabled
        {
            get;
            set;
        }

        public bool IsOffline
        {
            get;
            set;
        }
    }
}
