/*
 * Singleton empty bar dated DateTime.MaxValue, so it sorts after every real bar; MakeAdditional
 * returns that same instance.
 */
using System;

namespace BraneTro.DataSource
{
    public sealed class ExitEmptyDataBar : EmptyDataBar
    {
        private ExitEmptyDataBar() : base(DateTime.MaxValue)
        {
        }

        public override IDataBar MakeAdditional(DateTime newTime, bool byOpen)
        {
            return Instance;
        }

        public static readonly ExitEmptyDataBar Instance = new ExitEmptyDataBar();
    }
}
