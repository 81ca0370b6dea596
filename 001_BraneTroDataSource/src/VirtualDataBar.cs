/*
 * Shows an existing bar at another time and marks it as additional when that time differs from the
 * matching edge of the source bar. All values are read live from the wrapped bar, and every setter
 * and Add throws. Cloning and MakeAdditional work from the source bar, so chains of virtual bars
 * always point at one original.
 */
using System;

namespace BraneTro.DataSource
{
    public class VirtualDataBar : DateBar, IDataBar
    {
        private readonly IDataBar m_orig;
        /// <summary>
        /// Chooses which edge of the source bar counts as this bar's own time: Date when true,
        /// DateClose when false.
        /// </summary>
        private readonly bool m_byOpen;

        public VirtualDataBar(IDataBar orig, DateTime newDate, bool byOpen)
            : base(newDate)
        {
            m_orig = orig;
            m_byOpen = byOpen;
        }

        public double PotensialOpen
        {
            get
            {
                return m_orig.PotensialOpen;
            }
            set
            {
                throw new InvalidOperationException("Cann't set PotensialOpen for VirtualDataBar!");
            }
        }

        public double Open
        {
            get { return m_orig.Open; }
        }

        public double Low
        {
            get { return m_orig.Low; }
        }

        public double High
        {
            get { return m_orig.High; }
        }

        public double Close
        {
            get { return m_orig.Close; }
        }

        public bool IsReadonly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Additional if the source already is, or if this bar's date differs from the chosen edge.
        /// With byOpen true and the same Date as the source, an ordinary source makes this bar
        /// non-additional.
        /// </summary>
        public bool IsAdditional
        {
            get
            {
                return m_orig.IsAdditional || Date != (m_byOpen ? m_orig.Date : m_orig.DateClose);
            }
        }

        public int TicksCount
        {
            get
            {
                return m_orig.TicksCount;
            }
        }

        public int OriginalFirstIndex
        {
            get
            {
                return -1;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public int OriginalLastIndex
        {
            get
            {
                return -1;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public double Volume
        {
            get
            {
                return m_orig.Volume;
            }
        }

        public double Interest
        {
            get
            {
                return m_orig.Interest;
            }
        }

        public TradeNumber FirstTradeId
        {
            get
            {
                return m_orig.FirstTradeId;
            }
        }

        public void Add(IBaseBar b2)
        {
            throw new InvalidOperationException("Cann't add bar to VirtualDataBar");
        }

        /// <summary>
        /// Copies the source bar with this bar's date; the source's Clone must return a DataBar for
        /// the cast to succeed.
        /// </summary>
        public override object Clone()
        {
            var clone = (DataBar)m_orig.Clone();
            clone.Date = Date;
            return clone;
        }

        /// <summary>
        /// Rebuilds from m_orig rather than wrapping this bar, so nesting never grows.
        /// </summary>
        public IDataBar MakeAdditional(DateTime newTime, bool byOpen)
        {
            return new VirtualDataBar(m_orig, newTime, byOpen);
        }
    }
}
