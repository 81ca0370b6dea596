/*
 * Price bar contract: open, high, low and close plus a potential open, flags for additional and
 * read-only bars, a tick count and an original index range. Add merges another bar into this one.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IBaseBar : IDateBar, ICloneable, IStorable
	{
		double PotensialOpen { get; }
		double Open { get; }
		double Low { get; }
		double High { get; }
		double Close { get; }
		bool IsAdditional { get; }
		bool IsReadonly { get; }
		int TicksCount { get; }
		int OriginalFirstIndex { get; set; }
		int OriginalLastIndex { get; set; }
		void Add(IBaseBar b2);
	}
}
