/*
 * Sorts an ActiveType flags value into option, future and share groups by testing member flags
 * with HasFlag. A value that combines several flags can therefore belong to more than one group.
 * All builds the union of every defined flag.
 */
using System;

namespace BraneTro.DataSource
{
	public static class ActiveTypeHelper
	{
		public static bool IsOption(ActiveType activeType)
		{
			return activeType.HasFlag(ActiveType.OptionCall) || activeType.HasFlag(ActiveType.OptionPut);
		}

		public static bool IsPutOption(ActiveType activeType)
		{
			return activeType.HasFlag(ActiveType.OptionPut);
		}

		public static bool IsCallOption(ActiveType activeType)
		{
			return activeType.HasFlag(ActiveType.OptionCall);
		}

		public static bool IsAmericanOption(ActiveType activeType)
		{
			return activeType.HasFlag(ActiveType.OptionCall) || activeType.HasFlag(ActiveType.OptionPut);
		}

		public static bool IsEuroOption(ActiveType activeType)
		{
			return false;
		}

		public static bool IsFuture(ActiveType activeType)
		{
			return activeType.HasFlag(ActiveType.Futures) || activeType.HasFlag(ActiveType.FuturesCalculated)
					|| activeType.HasFlag(ActiveType.FuturesDelivery);
		}

		/// <summary>
		/// Declared as an extension method, unlike the others, so it can be called as
		/// activeType.IsShare().
		/// </summary>
		public static bool IsShare(this ActiveType activeType)
		{
			return activeType.HasFlag(ActiveType.Share)
					|| activeType.HasFlag(ActiveType.PreferredShare)
					|| activeType.HasFlag(ActiveType.FundShare)
					|| activeType.HasFlag(ActiveType.ADR);
		}

        public static ActiveType All()
        {
            // ORs in every value returned by Enum.GetValues, giving each bit used by any member.
            ActiveType merged = ActiveType.Unknown;
            foreach (ActiveType at in Enum.GetValues(typeof(ActiveType)))
            {
                merged |= at;
            }
            return merged;
        }
	}
}
