/*
 * Bar with traded volume, open interest and the id of its first trade, layered on BaseBar's
 * prices. Add lets BaseBar merge prices, then sums volume and takes the newer interest. Store and
 * Restore append volume and interest after BaseBar's fields, and bars compare and order only by
 * date. MakeAdditional hands off to VirtualDataBar to build a placeholder for a later time.
 */
using System;
using System.IO;
using System.Diagnostics.Contracts;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    #region DataBar

    [Serializable]
    public class DataBar : BaseBar, IEquatable<DataBar>, IComparable<DataBar>, IDataBar
    {
        /// <summary>
        /// Only this overload marks the bar read-only; the constructor it chains to doesn't.
        /// </summary>
        public DataBar(DateTime date, double open, double high, double low, double close, double volume = 0, double interest = 0)
          : this(date, open, high, low, close, volume, interest, TradeNumber.Default)
        {
            IsReadonly = true;
        }

        public DataBar(DateTime date, double open, double high, double low, double close, double volume, double interest, TradeNumber firstTradeId)
            : base(date, open, high, low, close)
        {
            Volume = volume;
            Interest = interest;
            FirstTradeId = firstTradeId;
            // A real trade id means the bar already holds one tick; the default id leaves the
            // count at 0.
            if (firstTradeId != TradeNumber.Default)
                TicksCount = 1;
        }

        /// <summary>
        /// Date, prices and tick count come from bar, while volume, interest and trade id come from
        /// the arguments.
        /// </summary>
        public DataBar(BaseBar bar, double volume, double interest, TradeNumber firstTradeId) 
            : base(bar)
        {
            Volume = volume;
            Interest = interest;
            FirstTradeId = firstTradeId;
        }

        /// <summary>
        /// For cloning only.
        /// </summary>
        /// <param name="bar"></param>
        protected DataBar(DataBar bar)
            : this((BaseBar)bar, bar.Volume, bar.Interest, bar.FirstTradeId)
        {
        }

        /// <summary>
        /// Dated DateTimeUtils.Today with all prices zero.
        /// </summary>
        public DataBar()
            : base(DateTimeUtils.Today, 0, 0, 0, 0)
        {
        }

        #region Properties

        public double Volume { get; set; }

        public double Interest { get; set; }

        public TradeNumber FirstTradeId { get; private set; }

        #endregion

        #region Object Members

        public override string ToString()
        {
            return base.ToString() + "/" + Volume;
        }

        #endregion

        /// <summary>
        /// Volume accumulates and Interest takes b2's latest value. Example: volumes 100 then 40
        /// give 140, and interest 500 then 520 gives 520. Inputs that are not IDataBar change
        /// prices only.
        /// </summary>
        public override void Add(IBaseBar b2)
        {
            base.Add(b2);

            IDataBar db = b2 as IDataBar;
            if (db == null)
                return;
            Volume += db.Volume;
            Interest = db.Interest;
        }

        public override object Clone()
        {
            return new DataBar(this);
        }

        /// <summary>
        /// newTime must not precede this bar's date unless byOpen is set, as the assertion states.
        /// </summary>
        public IDataBar MakeAdditional(DateTime newTime, bool byOpen)
        {
            Contract.Assert(byOpen || newTime >= Date, $"byOpen={byOpen}, {newTime} < {Date}");
            return new VirtualDataBar(this, newTime, byOpen);
        }

        #region IEquatable<DataBar> Members

        /// <summary>
        /// Two bars are equal when their dates are equal, whatever their prices.
        /// </summary>
        public bool Equals(DataBar other)
        {
            return other != null && Date.Equals(other.Date);
        }

        #endregion

        #region IComparable<DataBar> Members

        public int CompareTo(DataBar other)
        {
            return Date.CompareTo(other.Date);
        }


        public override void Store(BinaryWriter stream)
        {
            base.Store(stream);

            stream.Write(Volume);
            stream.Write(Interest);
        }
        
        /// <summary>
        /// Below CacheVersion, volume and interest are read as singles, matching how BaseBar reads
        /// the same stream.
        /// </summary>
        public override void Restore(BinaryReader stream, int version)
        {
            base.Restore(stream, version);

            if (version < CacheVersion)
            {
                Volume = stream.ReadSingle();
                Interest = stream.ReadSingle();
            }
            else
            {
                Volume = stream.ReadDouble();
                Interest = stream.ReadDouble();
            }
        }

        #endregion
    }
    #endregion
}
