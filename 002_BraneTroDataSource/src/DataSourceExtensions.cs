/*
 * Reads a data source's provider identity and description from attributes on its concrete runtime
 * type and that type's assembly. GetProviderName prefers the description's Name and otherwise
 * falls back to GetProviderId, which prefers AssemblyProviderNameAttribute over the assembly
 * title.
 */
using System;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public static class DataSourceExtensions
	{
		/// <summary>
		/// Наименование провайдера, используется для отображения в интерфейсе.
		/// </summary>
		public static string GetProviderName(this IDataSource ds)
		{
			// Null input yields null here, while every other method throws ArgumentNullException.
			if (ds == null)
				return null;
			var desc = ds.GetDataSourceDescription();
			// A missing or empty Name falls through to GetProviderId, so this can still throw
			// ArgumentException when the assembly carries neither attribute.
			if (desc != null && !String.IsNullOrEmpty(desc.Name))
				return desc.Name;
			return ds.GetProviderId();
		}

		/// <summary>
		/// Служебный идентификатор провайдера, ключ в кеше загрузки.
		/// </summary>
		public static string GetProviderId(this IDataSource ds)
		{
			if (ds == null)
				throw new ArgumentNullException(nameof(ds));

			// Uses the runtime type, so a subclass in another assembly reports that assembly's
			// attributes.
			Type type = ds.GetType();
			var asm = type.Assembly;
			var attr = asm.GetAttribute<AssemblyProviderNameAttribute>();
			if (attr == null)
			{
				var attrTitle = asm.GetAttribute<System.Reflection.AssemblyTitleAttribute>();
				if (attrTitle == null)
					throw new ArgumentException("Invalid datasource");
				return attrTitle.Title;
			}
			else
				return attr.ProviderName;
		}

		public static DataSourceDescription GetDataSourceDescription(this IDataSource ds)
		{
			if (ds == null)
				throw new ArgumentNullException(nameof(ds));

			return ds.GetType().GetAttribute<DataSourceDescription>();
		}

		public static ProviderDescriptionAttribute GetProviderDescription(this IDataSource ds)
		{
			if (ds == null)
				throw new ArgumentNullException(nameof(ds));

			return ds.GetType().GetAttribute<ProviderDescriptionAttribute>();
		}

		public static bool IsCryptoDataSource(this IDataSource ds)
		{
			if (ds == null)
				throw new ArgumentNullException(nameof(ds));

			var attr = ds.GetType().GetAttribute<DataSourceDescription>();
			// A missing attribute makes the null-conditional yield null, which compares unequal to
			// true, giving false.
			return attr?.IsCryptoProvider == true;
		}
	}
}
