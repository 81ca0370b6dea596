/*
 * Presents an existing bar under a different date. Prices, volume, interest, tick count and first
 * trade id are read live from the wrapped bar, while the date comes from DateBar. The bar is
 * read-only: setting PotensialOpen, setting the original indexes or adding another bar throws, and
 * the original indexes read as -1. Cloning and MakeAdditional both work from the wrapped bar
 * rather than from this wrapper.
 */
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
    public class LinkedDataBar : DateBar, IDataBar
    {
        /// <summary>
        /// The wrapped bar; later changes to it show through every read.
        /// </summary>
        private readonly IDataBar m_orig;

        public LinkedDataBar(IDataBar orig, System.DateTime newDate)
            : base(newDate)
        {
            m_orig = orig;
        }

        public double PotensialOpen
        {
            get
            {
                return m_orig.PotensialOpen;
            }
            set
            {
                throw new System.InvalidOperationException("Cann't set PotensialOpen for LinkedDataBar!");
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

        public bool IsAdditional
        {
            get { return m_orig.IsAdditional; }
        }

        public bool IsReadonly
        {
            get
            {
                return true;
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
                throw new System.NotSupportedException();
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
                throw new System.NotSupportedException();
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
            throw new System.InvalidOperationException("Cann't add bar to LinkedDataBar");
        }

        /// <summary>
        /// Clones the wrapped bar and stamps this bar's date on the copy; the cast requires the
        /// wrapped bar's Clone to return a DataBar.
        /// </summary>
        public override object Clone()
        {
            var clone = (DataBar)m_orig.Clone();
            clone.Date = Date;
            return clone;
        }

        /// <summary>
        /// Requires either an open-based bar or a time after this bar's Date. The new
        /// VirtualDataBar wraps the original bar, not this wrapper, so wrappers never nest.
        /// </summary>
        public IDataBar MakeAdditional(System.DateTime newTime, bool byOpen)
        {
            Contract.Assert(byOpen || newTime > Date);
            return new VirtualDataBar(m_orig, newTime, byOpen);
        }
    }
}
