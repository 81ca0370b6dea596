/*
 * Null-object bar that marks the edges of a series. It has a fixed date, reports zero for every
 * price and quantity, and ignores setters, merges and storage. Subclasses decide what
 * MakeAdditional returns. Setting either original index throws NotSupportedException rather than
 * being ignored.
 */
using System;
using System.IO;

namespace BraneTro.DataSource
{
    public abstract class EmptyDataBar : IDataBar
    {
        private readonly DateTime m_date;

        protected EmptyDataBar(DateTime date)
        {
            m_date = date;
        }

        /// <summary>
        /// Shallow copy, so cloning a subclass singleton yields a separate instance with the same
        /// date.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public void Store(BinaryWriter stream)
        {
        }

        public void Restore(BinaryReader stream, int version)
        {
        }

        /// <summary>
        /// The setter discards the value, so the constructor's date never changes.
        /// </summary>
        public DateTime Date { get => m_date; set { } }

        /// <summary>
        /// Reports 0 even though Date holds a real value.
        /// </summary>
        public long Ticks { get => 0; set { } }

        public double PotensialOpen { get => 0; set { } }

        public double Open => 0;

        public double Low => 0;

        public double High => 0;

        public double Close => 0;

        public bool IsAdditional => false;

        public bool IsReadonly => true;

        public int TicksCount => 0;

        public int OriginalFirstIndex { get => -1; set => throw new NotSupportedException(); }
        public int OriginalLastIndex { get => -1; set => throw new NotSupportedException(); }

        public void Add(IBaseBar b2)
        {
        }

        public abstract IDataBar MakeAdditional(DateTime newTime, bool byOpen);

        public double Volume => 0.0;

        public double Interest => 0.0;

        public TradeNumber FirstTradeId => TradeNumber.Default;
    }
}
