/*
 * Represents one trade as both a bar and a trade. Open, High, Low and Close all return the single
 * trade price, and the tick count is always 1. Quantity and open interest double as Volume and
 * Interest. The bar is read-only except for PotensialOpen: adding bars, setting original indexes
 * or asking for an interval bar throws. Equality follows the trade number and, between two such
 * bars, the security.
 */
using System;

namespace BraneTro.DataSource
{
    public class OneTickDataBar : DateBar, IDataBar, ITrade
    {
        private readonly double m_price;
        private readonly TradeNumber m_firstTradeId;
        private readonly TradeDirection m_direction;

        /// <summary>
        /// Price, volume, interest, trade number and direction are fixed here; only PotensialOpen
        /// can change later, and it starts at zero.
        /// </summary>
        public OneTickDataBar(IDataSourceSecurity security, DateTime date, double price, double qty, double oi, TradeNumber tradeNum, TradeDirection direction)
            : base(date)
        {
            m_price = price;
            Volume = qty;
            Interest = oi;
            m_firstTradeId = tradeNum;
            m_direction = direction;
            Security = security;
        }

        /// <summary>
        /// Copy constructor; PotensialOpen is not copied and starts at zero in the copy.
        /// </summary>
        public OneTickDataBar(OneTickDataBar bar)
            : base(bar)
        {
            m_price = bar.m_price;
            Volume = bar.Volume;
            Interest = bar.Interest;
            m_firstTradeId = bar.m_firstTradeId;
            m_direction = bar.m_direction;
            Security = bar.Security;
        }

        public double PotensialOpen
        {
            get;
            set;
        }

        public double Open
        {
            get { return m_price; }
        }

        public double Low
        {
            get { return m_price; }
        }

        public double High
        {
            get { return m_price; }
        }

        public double Close
        {
            get { return m_price; }
        }

        public bool IsAdditional
        {
            get { return false; }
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
                return 1;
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
            get;
        }

        public double Interest
        {
            get;
        }

        public TradeNumber FirstTradeId
        {
            get
            {
                return m_firstTradeId;
            }
        }

        public void Add(IBaseBar b2)
        {
            throw new InvalidOperationException("Cann't add bar to OneTickDataBar");
        }

        /// <summary>
        /// Wraps this bar itself, so the virtual bar reads this trade's price.
        /// </summary>
        public IDataBar MakeAdditional(DateTime newTime, bool byOpen)
        {
            return new VirtualDataBar(this, newTime, byOpen);
        }

        /// <summary>
        /// The clone is a plain DataBar with all four prices equal to the trade price; security and
        /// direction are not carried over.
        /// </summary>
        public override object Clone()
        {
            return new DataBar(Date, m_price, m_price, m_price, m_price, Volume, Interest, m_firstTradeId);
        }

        /// <summary>
        /// Trades match on TradeNo. The securities must also be equal only when the other side is a
        /// OneTickDataBar, so another ITrade type with the same number counts as equal.
        /// </summary>
        public bool Equals(ITrade other)
        {
            return other != null && TradeNo == other.TradeNo && (!(other is OneTickDataBar) || Equals(((OneTickDataBar)other).Security, Security));
        }

        public override string ToString()
        {
            // Appends price and volume after the base text, separated by slashes.
            return base.ToString() + "/" + m_price + "/" + Volume;
        }

        public double Price
        {
            get { return m_price; }
        }

        public double Quantity
        {
            get { return Volume; }
        }

        public double OpenInterest
        {
            get { return Interest; }
        }

        public TradeNumber TradeNo => m_firstTradeId;

        public TradeDirection Direction => m_direction;

        public IDataBar ToBar(Interval interval)
        {
            throw new NotSupportedException();
        }

        public IDataBar ToBar(DateTime dateTime)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Already a one-tick bar, so the same instance is returned.
        /// </summary>
        public IDataBar ToOneTickBar()
        {
            return this;
        }

        public IDataSourceSecurity Security { get; }
    }
}
