/*
 * Exposes trades grouped under date keys as a read-only list that can also be read as bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
	public sealed class TradesAggregationList : AggregatedByKeyReadOnlyList<ITrade, DateTime>, IReadOnlyList<IDataBar>
	{
		/// <summary>
		/// Для foreach по DataButes (не yield срабатывает при запуске, а не моментально)
		/// </summary>
		IEnumerator<IDataBar> IEnumerable<IDataBar>.GetEnumerator()
		{
			// Enumerates the groups in ascending key order and treats each group's list as a list
			// of bars.
			return new Enumerator<IDataBar>(
				m_enums.OrderBy(p => p.Key).Select(p => (IReadOnlyList<IDataBar>)p.Value).ToList()
			);
		}

		IDataBar IReadOnlyList<IDataBar>.this[int index]
		{
			// Reuses the trade indexer and casts the element to IDataBar.
			get { return (IDataBar)this[index]; }
		}

		/// <summary>
		/// Walks back one day at a time from date, adding each group's count, and stops at the
		/// first day with no group. With groups on the 9th (2), 10th (3) and 11th (4), starting at
		/// the 10th gives 5.
		/// </summary>
		public int CountFrom(DateTime date)
		{
			int sum = 0;
			while (true)
			{
				IReadOnlyList<ITrade> current;
				if (!m_enums.TryGetValue(date, out current)) { return sum; }

				date = date.AddDays(-1);
				sum += current.Count;
			}
		}
	}
}
