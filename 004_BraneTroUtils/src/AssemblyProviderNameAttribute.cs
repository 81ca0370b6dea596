/*
 * Assembly-level attribute that stores a provider name exactly as given, null included, and
 * returns it unchanged through ProviderName.
 */
using System;

namespace BraneTro.Utils
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyProviderNameAttribute : Attribute
    {
        private readonly string m_providerName;

        public AssemblyProviderNameAttribute(string providerName)
        {
            m_providerName = providerName;
        }

        public string ProviderName
        {
            get {return m_providerName;}
        }
    }
}
