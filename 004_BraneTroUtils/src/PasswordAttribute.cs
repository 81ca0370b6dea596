/*
 * Marker attribute with no data, allowed only on properties.
 */
using System;

namespace BraneTro.Utils
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PasswordAttribute : Attribute
    {
    }
}
