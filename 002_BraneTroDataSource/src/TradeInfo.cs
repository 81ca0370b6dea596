/*
 * Represents one trade as a one-tick bar: the price fills open, high, low and close, the quantity
 * is the volume, and the quote values at the trade moment carry through to bars built from it.
 * Store always writes the newest binary layout, while Restore reads any older layout according to
 * the version it is given and then fills in zero quote fields. ToBar copies the trade into a new
 * BidAskBar, either at a given time or at the trade time aligned to an interval, and Clone goes
 * through the same path. Equality between trades rests only on the trade number.
 */
using System;
using System.IO;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// This class contains information about trade
    /// </summary>
    [Serializable]
    public class TradeInfo : ITradeWithBidAsk, ITrade, IEquatable<ITrade>, IBar, IDataBar, IBaseBar, IDateBar, ICloneable, IStorable
    {
        /// <summary>
        /// Threshold below which Restore treats a restored price, step or volatility as unset.
        /// </summary>
        private const double Epsilon = 1e-8;

        #region Public fields (invariant)

        /// <summary>
        /// Converts trade to bar
        /// </summary>
        /// <param name="interval">Bar interval</param>
        /// <returns></returns>
        public IDataBar ToBar(Interval interval)
        {
            // The bar time is the trade time aligned by the interval, so all trades from one
            // interval give bars with the same time.
            return ToBar(interval.AlignTradeDate(Date));
        }

        public IDataBar ToBar(DateTime dateTime)
        {
            // All four prices are the trade price; bid, ask, their quantities, step, volatility
            // and theoretical price are copied so the bar keeps the quote context.
            return new BidAskBar(dateTime, Price, Price, Price, Price, Quantity, OpenInterest, TradeNo)
            {
                Ask = AskPrice,
                Bid = BidPrice,
                AskQty = AskQty,
                BidQty = BidQty,
                StepPrice = StepPrice,
                Volatility = Volatility,
                TheoreticalPrice = TheoreticalPrice
            };
        }

        public IDataBar ToOneTickBar()
        {
            // The trade already implements IDataBar, so it returns itself rather than a copy.
            return this;
        }

        #endregion

        #region IStorable Members

        /// <summary>
        /// Stores trade to stream
        /// </summary>
        /// <param name="stream"></param>
        public void Store(BinaryWriter stream)
        {
            // Layout: a type byte, the trade number as a 64-bit integer or a string, the date
            // ticks, then the remaining values, with Direction as one byte and the rest as
            // doubles; this is the layout Restore reads for version 8 and up.
            stream.Write((byte)TradeNo.Type);
            if (TradeNo.Type == TradeNumber.TradeNumberType.Number)
                stream.Write(TradeNo.Number);
            else
                stream.Write(TradeNo.Value);
            stream.Write(Date.Ticks);
            stream.Write(Price);
            stream.Write(Quantity);
            stream.Write((byte)Direction);
            stream.Write(OpenInterest);
            stream.Write(BidPrice);
            stream.Write(AskPrice);
            stream.Write(StepPrice);
            stream.Write(BidQty);
            stream.Write(AskQty);
            stream.Write(Volatility);
            stream.Write(TheoreticalPrice);
        }

        /// <summary>
        /// Restores trade from stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="version"></param>
        public void Restore(BinaryReader stream, int version)
        {
            // From version 8 a type byte tells whether the number is numeric or a string; earlier
            // records hold only a number, 64-bit from version 4 and 32-bit before that.
            if (version >= 8)
            {
                var t = (TradeNumber.TradeNumberType)stream.ReadByte();
                if (t == TradeNumber.TradeNumberType.Number)
                    TradeNo = stream.ReadInt64();
                else
                    TradeNo = stream.ReadString();
            }
            else
            {
                TradeNo = (version >= 4) ? stream.ReadInt64() : stream.ReadInt32();
            }

            Date = new DateTime(stream.ReadInt64());
            // Before version 7 values were single-precision and fields were added version by
            // version, so each group is read only if the record's version has it. Example: a
            // version 3 record holds an Int32 number, date, price, quantity, direction, open
            // interest, bid and ask, and leaves step price, quantities, volatility and theoretical
            // price at zero.
            if (version < 7)
            {
                Price = stream.ReadSingle();
                Quantity = stream.ReadSingle();
                Direction = (TradeDirection)stream.ReadByte();
                if (version >= 2)
                {
                    OpenInterest = stream.ReadSingle();
                }
                if (version >= 3)
                {
                    BidPrice = stream.ReadSingle();
                    AskPrice = stream.ReadSingle();
                }
                if (version >= 5)
                {
                    StepPrice = stream.ReadSingle();
                }
                if (version >= 6)
                {
                    BidQty = stream.ReadSingle();
                    AskQty = stream.ReadSingle();
                    Volatility = stream.ReadSingle();
                    TheoreticalPrice = stream.ReadSingle();
                }
            }
            else
            {
                Price = stream.ReadDouble();
                Quantity = stream.ReadDouble();
                Direction = (TradeDirection)stream.ReadByte();
                OpenInterest = stream.ReadDouble();
                BidPrice = stream.ReadDouble();
                AskPrice = stream.ReadDouble();
                StepPrice = stream.ReadDouble();
                BidQty = stream.ReadDouble();
                AskQty = stream.ReadDouble();
                Volatility = stream.ReadDouble();
                TheoreticalPrice = stream.ReadDouble();
            }
            // A zero bid or ask falls back to the trade price, and a zero step price or volatility
            // falls back to 1.0; in the version 3 example, step price and volatility end up as
            // 1.0.
            if (Math.Abs(BidPrice) < Epsilon)
            {
                BidPrice = Price;
            }

            if (Math.Abs(AskPrice) < Epsilon)
            {
                AskPrice = Price;
            }

            if (Math.Abs(StepPrice) < Epsilon)
            {
                StepPrice = 1.0;
            }

            if (Math.Abs(Volatility) < Epsilon)
            {
                Volatility = 1.0;
            }
        }

        /// <summary>
        /// Trade number
        /// </summary>
        public TradeNumber TradeNo { get; set; }

        /// <summary>
        /// Trade quantity
        /// </summary>
        public double Quantity { get; set; }

        /// <summary>
        /// Trade price
        /// </summary>
        public double Price { get; set; }

        /// <summary>
        /// Trade date and time
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Trade direction (deal or pull)
        /// OTC trades doesn't have this parameter
        /// </summary>
        public TradeDirection Direction { get; set; }

        /// <summary>
        /// Trade open interest
        /// In OTC market this parameter is presented too
        /// </summary>
        public double OpenInterest { get; set; }

        /// <summary>
        /// Bid price at trade moment
        /// In OTC market this parameter may be unknown
        /// </summary>
        public double BidPrice { get; set; }
        /// <summary>
        /// Ask price at trade moment
        /// In OTC market this parameter may be unknown
        /// </summary>
        public double AskPrice { get; set; }

        /// <summary>
        /// Bid qty at trade moment
        /// </summary>
        public double BidQty { get; set; }
        /// <summary>
        /// Ask qtys at trade moment
        /// </summary>
        public double AskQty { get; set; }

        /// <summary>
        /// Step price
        /// </summary>
        public double StepPrice { get; set; }
        /// <summary>
        /// Volatility
        /// </summary>
        public double Volatility { get; set; }

        /// <summary>
        /// Theoretical Price
        /// </summary>
        public double TheoreticalPrice { get; set; }

        #endregion

        #region IQuote Members

        public double PotensialOpen => Price;

        public double Open => Price;

        public double Low => Price;

        public double High => Price;

        public double Close => Price;

        #endregion

        #region IBar Members

        /// <summary>
        /// A trade bar is never additional and cannot be changed or extended.
        /// </summary>
        public bool IsAdditional => false;

        public bool IsReadonly => true;

        public int TicksCount => 1;

        /// <summary>
        /// A trade has no source range, so both indexes read as -1 and setting either one throws.
        /// </summary>
        public int OriginalFirstIndex
        {
            get => -1;
            set => throw new NotSupportedException();
        }

        public int OriginalLastIndex
        {
            get => -1;
            set => throw new NotSupportedException();
        }

        #endregion

        #region ITick Members

        public double Bid => BidPrice;

        public double Ask => AskPrice;

        public double Volume => Quantity;

        public double Interest => OpenInterest;

        #endregion

        public TradeNumber FirstTradeId => TradeNo;

        /// <summary>
        /// Setting Ticks replaces Date with a DateTime built from those ticks.
        /// </summary>
        public long Ticks
        {
            get => Date.Ticks;
            set => Date = new DateTime(value);
        }

        public void Add(IBaseBar b2)
        {
            // A trade is a single tick, so merging another bar into it is refused.
            throw new InvalidOperationException("Cann't add bar to TradeInfo");
        }

        public IDataBar MakeAdditional(DateTime newTime, bool byOpen)
        {
            // Wraps this trade in a VirtualDataBar at newTime, passing byOpen through unchanged.
            return new VirtualDataBar(this, newTime, byOpen);
        }

        public IDataBar MakeAdditionalWithNewBidAsk(DateTime newTime, FinInfo fi)
        {
            return new VirtualDataBar(this, newTime, false);
        }

        public object Clone()
        {
            // The clone is a new BidAskBar at the trade time aligned to Interval.TICKS, not a
            // TradeInfo.
            return ToBar(Interval.TICKS);
        }

        public bool Equals(ITrade other)
        {
            // Two trades are equal when their trade numbers match, whatever their time, price or
            // quantity; null never equals a trade.
            return other != null && TradeNo == other.TradeNo;
        }

        public override string ToString()
        {
            return $"TradeInfo: {TradeNo}/{Date}/{Price}/{Volume}";
        }
    }
}
