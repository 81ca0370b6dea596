/*
 * Price bars built in layers: DateBar holds the time, BaseBar adds open, high, low, close and a
 * potential open, DataBar adds volume and open interest, and BidAskBar adds best bid and ask
 * quotes. Each layer's Add merges a later bar into this one and then hands the extra fields to the
 * next layer down. Store and Restore write and read fields base-first, so the cache layout stays
 * fixed. A bar flagged IsAdditional is a placeholder: the first real bar added to it replaces its
 * prices instead of merging. CheckLimitsResult separately reports whether the buy and sell limit
 * checks have finished.
 */
using System;
using System.IO;
using System.Diagnostics.Contracts;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    [Serializable]
    public class BaseBar : DateBar, IBaseBar
    {
        #region Fields
        /// <summary>
        /// Format version passed to Restore. Streams older than 2 hold prices as 4-byte floats,
        /// version 2 and later hold 8-byte doubles, and Store always writes the double layout.
        /// </summary>
        public const int CacheVersion = 2;

        private double m_open;
        private double m_high;
        private double m_low;
        private double m_close;
        /// <summary>
        /// Kept apart from m_open so a bar can report an open other than its own; a zero value
        /// falls back to m_open in PotensialOpen.
        /// </summary>
        private double m_potensialOpen;

        /// <summary>
        /// Excluded from binary serialization and not written by Store, so a bar read back from the
        /// cache reports TicksCount 0.
        /// </summary>
        [NonSerialized]
        private int m_ticksCount;

        /// <summary>
        /// Not serialized and not copied by the copy constructor, so every deserialized or cloned
        /// bar starts as a normal bar, not a placeholder.
        /// </summary>
        [NonSerialized]
        private bool m_isAdditional;
        #endregion

        protected BaseBar(DateTime date, double open, double high, double low, double close)
            : base(date)
        {
            m_open = open;
            m_high = high;
            m_low = low;
            m_close = close;
            m_potensialOpen = open;
        }

        /// <summary>
        /// Copies prices and tick count but not IsAdditional, IsReadonly or the original indices. A
        /// clone therefore starts as a writable non-placeholder bar with both indices at -1.
        /// </summary>
        protected BaseBar(BaseBar bar)
            : base(bar.Date)
        {
            m_open = bar.m_open;
            m_high = bar.m_high;
            m_low = bar.m_low;
            m_close = bar.m_close;
            m_potensialOpen = bar.m_potensialOpen;
            m_ticksCount = bar.m_ticksCount;
        }

        #region IBar Members
        public bool IsAdditional
        {
            get { return m_isAdditional; }
            set { m_isAdditional = value; }
        }

        /// <summary>
        /// A placeholder is overwritten by the first real bar and stops being a placeholder.
        /// Otherwise open stays, high and low widen, close takes the newer value and ticks add up.
        /// Example: 10/12/9/11 with 3 ticks, plus a bar with high 13, low 10, close 12 and 2 ticks,
        /// gives 10/13/9/12 with 5 ticks.
        /// </summary>
        public virtual void Add(IBaseBar b2)
        {
            if (IsAdditional)
            {
                IsAdditional = false;
                m_potensialOpen = b2.PotensialOpen;
                m_open = b2.Open;
                m_high = b2.High;
                m_low = b2.Low;
                m_close = b2.Close;
                m_ticksCount = b2.TicksCount;
            }
            else
            {
                m_high = Math.Max(m_high, b2.High);
                m_low = Math.Min(m_low, b2.Low);
                m_close = b2.Close;
                m_ticksCount += b2.TicksCount;
            }
        }

        public double PotensialOpen
        {
            // DoubleUtil.IsZero treats an unset potential open as missing, so the real open is
            // returned instead; for example, m_open 10 with m_potensialOpen 0 reads as 10.
            get { return DoubleUtil.IsZero(m_potensialOpen) ? m_open : m_potensialOpen; }
            set { m_potensialOpen = value; }
        }

        public double Open
        {
            get { return m_open; }
            set { m_open = value; }
        }

        public double High
        {
            get { return m_high; }
            set { m_high = value; }
        }

        public double Low
        {
            get { return m_low; }
            set { m_low = value; }
        }

        public double Close
        {
            get { return m_close; }
            set { m_close = value; }
        }
        #endregion

        #region Supported properties (data builder).
        /// <summary>
        /// Only this assembly and derived classes may set it; Add sums it across merged bars.
        /// </summary>
        public int TicksCount
        {
            get { return m_ticksCount; }
            protected internal set { m_ticksCount = value; }
        }

        public int OriginalFirstIndex
        {
            get => m_originalFirstIndex;
            set => m_originalFirstIndex = value;
        }

        public int OriginalLastIndex
        {
            get => m_originalLastIndex;
            set => m_originalLastIndex = value;
        }

        /// <summary>
        /// -1 means no index has been assigned; neither index is serialized or copied into clones.
        /// </summary>
        [NonSerialized]
        private int m_originalFirstIndex = -1;

        [NonSerialized]
        private int m_originalLastIndex = -1;

        /// <summary>
        /// The DataBar constructor that takes no trade id sets this to true; BaseBar itself never
        /// changes it.
        /// </summary>
        public bool IsReadonly
        {
            get;
            set;
        }
        #endregion

        #region ICloneable Members
        public override object Clone()
        {
            return new BaseBar(this);
        }
        #endregion

        #region Object Members
        public override string ToString()
        {
            // Low comes before high in this text, e.g. date/10/9/12/11 for open 10, low 9, high
            // 12, close 11.
            return base.ToString() + "/" + Open + "/" + Low + "/" + High + "/" + Close;
        }
        #endregion



        #region IStorable Members
        /// <summary>
        /// After DateBar's date ticks, writes open, high, low, close and potential open as doubles.
        /// Restore must read them in the same order, and DataBar appends volume and interest after
        /// them.
        /// </summary>
        public override void Store(BinaryWriter stream)
        {
            base.Store(stream);

            stream.Write(m_open);
            stream.Write(m_high);
            stream.Write(m_low);
            stream.Write(m_close);
            stream.Write(m_potensialOpen);
        }

        public override void Restore(BinaryReader stream, int version)
        {
            base.Restore(stream, version);

            // Older versions hold 4-byte singles, which are widened to double here; reading them
            // as doubles would misalign every later field.
            if (version < CacheVersion)
            {
                m_open = stream.ReadSingle();
                m_high = stream.ReadSingle();
                m_low = stream.ReadSingle();
                m_close = stream.ReadSingle();
                m_potensialOpen = stream.ReadSingle();
            }
            else
            {
                m_open = stream.ReadDouble();
                m_high = stream.ReadDouble();
                m_low = stream.ReadDouble();
                m_close = stream.ReadDouble();
                m_potensialOpen = stream.ReadDouble();
            }
        }
        #endregion
    }

    /// <summary>
    /// Bar that also carries the latest best bid and ask, their sizes, step price, volatility and
    /// theoretical price. These quote fields are replaced by each merged bar rather than
    /// aggregated, and they are not part of the Store layout inherited from DataBar.
    /// </summary>
    public class BidAskBar : DataBar, IBar
    {
        public BidAskBar(DateTime date, double open, double high, double low, double close, double volume = 0, double interest = 0)
            : this(date, open, high, low, close, volume, interest, TradeNumber.Default)
        {
        }

        public BidAskBar(DateTime date, double open, double high, double low, double close, double volume, double interest, TradeNumber firstTradeId)
            : base(date, open, high, low, close, volume, interest, firstTradeId)
        {
            // With no quote given, both sides start at the close price.
            Bid = Ask = close;
        }

        /// <summary>
        /// Internal, used only in Clone().
        /// </summary>
        /// <param name="bar"></param>
        private BidAskBar(DataBar bar)
            : base(bar)
        {
            CopyBidAsk(bar);
        }

        public BidAskBar()
        {
        }

        #region IBar Members
        public double Bid { get; set; }
        public double Ask { get; set; }
        public double BidQty { get; set; }
        public double AskQty { get; set; }
        public double StepPrice { get; set; }
        public double Volatility { get; set; }
        public double TheoreticalPrice { get; set; }
        #endregion

        /// <summary>
        /// Prices and volume merge through DataBar first. Quote fields are then replaced with b2's
        /// when b2 is an IBar; a plain bar leaves the old quotes in place.
        /// </summary>
        public override void Add(IBaseBar b2)
        {
            base.Add(b2);
            CopyBidAsk(b2);
        }

        private void CopyBidAsk(IBaseBar b2)
        {
            IBar b = b2 as IBar;
            if (b == null)
                return;

            Bid = b.Bid;
            Ask = b.Ask;
            BidQty = b.BidQty;
            AskQty = b.AskQty;
            StepPrice = b.StepPrice;
            Volatility = b.Volatility;
            TheoreticalPrice = b.TheoreticalPrice;
        }

        /// <summary>
        /// Builds a placeholder for a period with no trades: a clone moved to newTime, with all
        /// four prices flattened to the previous close, zero volume, and IsAdditional set so the
        /// next real bar replaces it. Quote fields come from fi where they have a value and
        /// otherwise stay as in this bar; StepPrice is always kept.
        /// </summary>
        public IDataBar MakeAdditionalWithNewBidAsk(DateTime newTime, FinInfo fi)
        {
            var additional = ((BidAskBar)Clone());
            additional.Date = newTime;
            additional.Low = additional.High = additional.Open = additional.Close;
            additional.Volume = 0;
            additional.IsAdditional = true;
            if (fi.TheoreticalPrice != null)
                additional.TheoreticalPrice = fi.TheoreticalPrice.Value;
            if (fi.Volatility != null)
                additional.Volatility = fi.Volatility.Value;
            if (fi.Bid != null)
                additional.Bid = fi.Bid.Value;
            if (fi.Ask != null)
                additional.Ask = fi.Ask.Value;
            if (fi.BidSize != null)
                additional.BidQty = fi.BidSize.Value;
            if (fi.AskSize != null)
                additional.AskQty = fi.AskSize.Value;
            return additional;
        }

        public override object Clone()
        {
            return new BidAskBar(this);
        }
    }

    /// <summary>
    /// Outcome of the limit checks for both trade sides. Each side starts Unknown, and LimitsInfo
    /// is created empty and can't be replaced from outside.
    /// </summary>
    public class CheckLimitsResult
    {
        public CheckLimitsResult()
        {
            this.BuyLimitsCompleted = CheckLimitState.Unknown;
            this.SellLimitsCompleted = CheckLimitState.Unknown;
            this.LimitsInfo = new LimitsInfo();
        }

        public CheckLimitState BuyLimitsCompleted { get; set; }

        public CheckLimitState SellLimitsCompleted { get; set; }

        /// <summary>
        /// True only once both sides have reached a state other than Unknown.
        /// </summary>
        public bool LimitsCompleted => this.BuyLimitsCompleted != CheckLimitState.Unknown
                       && this.SellLimitsCompleted != CheckLimitState.Unknown;

        public LimitsInfo LimitsInfo { get; private set; }

        /// <summary>
        /// Quantities are shown only for sides that are Completed, e.g. "Buy is Completed(5) Sell
        /// is Unknown".
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Buy is ").Append(BuyLimitsCompleted);
            if (this.BuyLimitsCompleted == CheckLimitState.Completed)
                sb.Append("(").Append(this.LimitsInfo.BuyPaperQty).Append(")");
            sb.Append(" Sell is ").Append(this.SellLimitsCompleted);
            if (this.SellLimitsCompleted == CheckLimitState.Completed)
                sb.Append("(").Append(this.LimitsInfo.SellPaperQty).Append(")");
            return sb.ToString();
        }
    }
}
