/*
 * PrintDebugInfo finds this attribute on the object's runtime type through AppUtils.GetAttribute
 * and runs printMethod only when the attribute is present with PrintInfo true.
 */
using System;

namespace BraneTro.Utils
{
    public class NeedDebugInfoAttribute : Attribute
    {
        private readonly bool m_printInfo;

        public NeedDebugInfoAttribute(bool printInfo = true)
        {
            m_printInfo = printInfo;
        }

        public bool PrintInfo { get { return m_printInfo; } }
    }

    public static class NeedDebugInfoAttributeExtensions
    {
        public static void PrintDebugInfo(this object obj, Action printMethod)
        {
            var needDebugInfo = AppUtils.GetAttribute<NeedDebugInfoAttribute>(obj.GetType());
            if (needDebugInfo != null && needDebugInfo.PrintInfo)
            {
                printMethod();
            }
        }
    }
}
