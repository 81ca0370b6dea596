/*
 * Assembly-level, non-inherited attribute that stores a resource base name as given and returns it
 * unchanged through BaseName.
 */
using System;

namespace BraneTro.Utils
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    public sealed class AssemblyResourcesAttribute : Attribute
    {
        private string m_baseName;

        public AssemblyResourcesAttribute(string baseName)
        {
            m_baseName = baseName;
        }

        public string BaseName
        {
            get { return m_baseName; }
        }
    }
}
