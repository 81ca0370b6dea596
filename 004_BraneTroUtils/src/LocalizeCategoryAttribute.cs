/*
 * Category attribute whose name is passed through RM.GetStringWithPostfix with postfix
 * "DisplayName" when CategoryAttribute asks for its localized text.
 */
using System;
using System.ComponentModel;

namespace BraneTro.Utils
{
	[AttributeUsage(AttributeTargets.Property)]
	public class LocalizeCategoryAttribute : CategoryAttribute
	{
	    public LocalizeCategoryAttribute(string category) : base(category)
		{
		}

		protected override string GetLocalizedString(string value)
		{
			return RM.GetStringWithPostfix(value, "DisplayName");
		}
	}
}
