/*
 * On every read of Description, replaces the stored text with RM.GetStringWithPostfix applied to
 * it with postfix "Description", so each later read passes the previous result in again.
 */
using System;
using System.ComponentModel;

namespace BraneTro.Utils
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property)]
	public class LocalizeDescriptionAttribute : DescriptionAttribute
	{
		public LocalizeDescriptionAttribute(string description) : base(description)
		{
		}

		public override string Description
		{
			get
			{
				DescriptionValue = RM.GetStringWithPostfix(DescriptionValue, "Description");
				return base.Description;
			}
		}
	}
}
