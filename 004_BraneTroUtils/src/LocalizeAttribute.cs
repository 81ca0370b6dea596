/*
 * Class attribute that keeps a localization prefix and builds a title key from it: prefix "Order"
 * gives Title "Order.Title".
 */
using System;

namespace BraneTro.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizeAttribute : Attribute
    {
        public LocalizeAttribute(string prefix)
        {
            Prefix = prefix;
            Title = prefix + ".Title";
        }

        public string Prefix { get; set; }

        public string Title { get; set; }
    }
}
