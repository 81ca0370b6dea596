/*
 * A flat read-only bar that repeats one price of an existing bar at a new time. Open, high, low
 * and close all equal the source bar's open or close, volume and tick count are zero, and setters
 * and Add throw. Bid, ask and option fields are read from the source bar when it is an IBar, and
 * are zero otherwise.
 */
using System;

namespace BraneTro.DataSource
{
	public sealed class VirtualDataBar : DateBar, IBar
	{
		private readonly IDataBar m_orig;
		/// <summary>
		/// Selects which source price is repeated: the open when true, otherwise the close.
		/// </summary>
		private readonly bool m_byOpen;

		public VirtualDataBar(IDataBar orig, DateTime newDate, bool byOpen): base(newDate)
		{
			m_orig = orig;
			m_byOpen = byOpen;
		}

		/// <summary>
		/// A source bar with open 100 and close 105 gives 100 for every price field when byOpen is
		/// true, and 105 otherwise.
		/// </summary>
		private double Price => m_byOpen ? m_orig.Open : m_orig.Close;

		public double PotensialOpen { get { return Price; } set { throw new InvalidOperationException("Cann't set PotensialOpen for VirtualDataBar!"); } }
		public double Open { get { return Price; } }
		public double Low { get {  return Price; } }
		public double High { get { return Price; } }
		public double Close { get {  return Price; } }
		public bool IsAdditional { get { return true; } }
		public bool IsReadonly { get {  return true; } }
		public int TicksCount { get { return 0; } }
		public int OriginalFirstIndex { get { return -1; } set { throw new NotSupportedException(); } }
		public int OriginalLastIndex { get { return -1; } set { throw new NotSupportedException(); } }
		public double Volume { get { return 0; } }
		/// <summary>
		/// Open interest is carried over from the source bar, unlike volume, which is zero.
		/// </summary>
		public double Interest => m_orig.Interest;
		public TradeNumber FirstTradeId { get { return TradeNumber.Default; } }

		public void Add(IBaseBar b2)
		{
			throw new InvalidOperationException("Can't add bar to VirtualDataBar");
		}

		public override string ToString()
		{
			return $"VBar: {Date}/{Price}";
		}

		public override object Clone()
		{
			// Returns a real bar, not a VirtualDataBar. The source bar is cloned and cast to
			// DataBar, so the source must be a DataBar. The clone is then flattened to this bar's
			// price and date, with volume, interest and tick count set to zero and IsAdditional
			// set.
			var res = (DataBar)m_orig.Clone();
			res.Low = res.Close = res.High = res.PotensialOpen = res.Open = Price;
			res.Volume = res.Interest = res.TicksCount = 0;
			res.Date = Date;
			res.IsAdditional = true;
			return res;
		}

		public IDataBar MakeAdditional(DateTime newTime, bool byOpen)
		{
            // Asserts that a close-based bar is not moved back in time. The new bar wraps the same
            // source bar, not this one, so chained virtual bars never nest.
            System.Diagnostics.Contracts.Contract.Assert(byOpen || newTime >= Date, $"byOpen={byOpen}, {newTime} < {Date}");
			return new VirtualDataBar(m_orig, newTime, byOpen);
		}

		/// <summary>
		/// This and the following market fields read through to the source bar when it implements
		/// IBar, and are 0 otherwise.
		/// </summary>
		public double Bid
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.Bid ?? 0.0;
			}
		}

		public double Ask
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.Ask ?? 0.0;
			}
		}

		public double BidQty
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.BidQty ?? 0.0;
			}
		}

		public double AskQty
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.AskQty ?? 0.0;
			}
		}

		public double StepPrice
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.StepPrice ?? 0.0;
			}
		}

		public double Volatility
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.Volatility ?? 0.0;
			}
		}

		public double TheoreticalPrice
		{
			get
			{
				var barWithBidAndAsk = m_orig as IBar;
				return barWithBidAndAsk?.TheoreticalPrice ?? 0.0;
			}
		}

		public IDataBar MakeAdditionalWithNewBidAsk(DateTime newTime, FinInfo fi)
		{
			var barWithBidAndAsk = m_orig as IBar;
			// A source IBar builds the bar with the new bid and ask itself. Otherwise a
			// close-based virtual bar at newTime is returned and fi is not used.
			return barWithBidAndAsk != null ? barWithBidAndAsk.MakeAdditionalWithNewBidAsk(newTime, fi) : MakeAdditional(newTime, false);
		}
	}
}
