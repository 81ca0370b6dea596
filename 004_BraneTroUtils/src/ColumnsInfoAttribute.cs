/*
 * Attributes that mark a property as a source of nested or hierarchical grid columns.
 * NestedColumnsAttribute defaults Order to 100, and HierarchicalColumnsAttribute's ElementType is
 * set only as a named argument.
 */
using System;

namespace BraneTro.Utils
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NestedColumnsAttribute : Attribute
    {
        public int Order { get; set; }

        public NestedColumnsAttribute()
            : this(100)
        {
        }

        public NestedColumnsAttribute(int order)
        {
            this.Order = order;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class HierarchicalColumnsAttribute : Attribute
    {
        public Type ElementType { get; set; }

        public HierarchicalColumnsAttribute()
        {
        }
    }
}
