/*
 * Singleton empty bar dated DateTime.MinValue, so it sorts before every real bar; placeholders
 * made from it are the same instance.
 */
using System;

namespace BraneTro.DataSource
{
    public sealed class EntryEmptyDataBar : EmptyDataBar
    {
        private EntryEmptyDataBar() : base(DateTime.MinValue)
        {
        }

        public override IDataBar MakeAdditional(DateTime newTime, bool byOpen)
        {
            return Instance;
        }

        public static readonly EntryEmptyDataBar Instance = new EntryEmptyDataBar();
    }
}
