/*
 * On every read of DisplayName, replaces the stored text with RM.GetStringWithPostfix applied to
 * it with postfix "DisplayName", so each later read passes the previous result in again.
 */
using System;
using System.ComponentModel;

namespace BraneTro.Utils
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class LocalizeDisplayNameAttribute : DisplayNameAttribute
	{
        public LocalizeDisplayNameAttribute(string displayName) : base(displayName)
        {
            
        }

		public override string DisplayName
		{
			get
			{
				DisplayNameValue = RM.GetStringWithPostfix(DisplayNameValue, "DisplayName");
				return base.DisplayName;
			}
		}
	}
}
