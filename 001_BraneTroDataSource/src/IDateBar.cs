/*
 * Base contract for anything stamped with a time, readable as a DateTime or as raw Ticks.
 */
using System;

namespace BraneTro.DataSource
{
	public interface IDateBar : ICloneable, IStorable
	{
		DateTime Date { get; set; }
		long Ticks { get; set; }
	}
}
