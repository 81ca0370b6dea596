/*
 * Sorts Order instances by Date, earliest first; equal times compare as 0, and neither argument
 * may be null.
 */
using System.Collections.Generic;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Сравниватель ордеров по дате
    /// </summary>
    public sealed class OrderComparer : IComparer<Order>
    {
        /// <summary>
        /// Сравнение двух ордеров по дате
        /// </summary>
        public int Compare(Order x, Order y)
        {
            return x.Date == y.Date ? 0 : x.Date < y.Date ? -1 : 1;
        }
    }
}
