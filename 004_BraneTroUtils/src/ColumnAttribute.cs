/*
 * Describes how a property appears as a grid column: caption, binding path, width, order, sorting,
 * filtering, format and templates. AllowMultiple lets one property produce several columns. Each
 * shorter constructor chains into the full one with order 10 and no width or template, and the
 * full one fills in the remaining defaults.
 */
using System;

namespace BraneTro.Utils
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructors; true unless a constructor is given false.
        /// </summary>
        public bool Visible { get; }
        public bool IsReadOnly { get; set; }
        public bool IsSortable { get; set; } // default is true
        /// <summary>
        /// Required first argument of every constructor.
        /// </summary>
        public string Name { get; }
        public string LocNameKey { get; set; }
        /// <summary>
        /// Null unless a constructor is given a path.
        /// </summary>
        public string Path { get; }
        public string Width { get; set; } // Width="SizeToHeader", Width="SizeToCells", Width="*", Width="100px"
        /// <summary>
        /// 10 unless a constructor or a named argument sets it.
        /// </summary>
        public int Order { get; set; }
        public int SortDirection { get; set; }
        public string SortPath { get; set; }
        public string FilterPath { get; set; }
        public Type FilterType { get; set; }
        public string Template { get; set; }
        public string TemplateSelector { get; set; }
        public Type Convertor { get; set; }
        public Type TypeData { get; set; }
        public FormatType Format { get; set; }
        public string StringFormat { get; set; }
        public bool IsFilterable { get; set; }
        public bool ShowDistinctFilters { get; set; }


        public ColumnAttribute(string name)
            : this(name, null, true, null, null, 10, null)
        {
        }

        public ColumnAttribute(string name, bool visible)
            : this(name, null, visible, null, null, 10, null)
        {
        }

        public ColumnAttribute(string name, Type convertor, bool visible)
            : this(name, convertor, visible, null, null, 10, null)
        {
        }

        public ColumnAttribute(string name, bool visible, string path)
                : this(name, null, visible, path, null, 10, null)
        {
        }

        public ColumnAttribute(string name, bool visible, string path, int order)
                : this(name, null, visible, path, null, order, null)
        {
        }

        public ColumnAttribute(string name, Type convertor, bool visible, string path, int order)
                : this(name, convertor, visible, path, null, order, null)
        {
        }

        public ColumnAttribute(string name, Type convertor, bool visible, string path, string width, int order, string template)
        {
            // Full constructor; the shorter ones pass order 10, a null width and a null template.
            Convertor = convertor;
            Visible = visible;
            IsReadOnly = false;
            Name = name;
            Path = path;
            // A null width becomes SizeToHeader.
            Width = width ?? "SizeToHeader";
            Order = order;
            Template = template;
            Format = FormatType.Usual;
            StringFormat = null;
            // Sorting, filtering and distinct filter lists start on. Turn them off per column with
            // named arguments.
            IsSortable = true;
            IsFilterable = true;
            ShowDistinctFilters = true;
            SortPath = null;
            FilterPath = null;
            FilterType = null;
        }
    }
}
