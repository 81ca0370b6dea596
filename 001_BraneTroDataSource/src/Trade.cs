/*
 * Holds one trade (number, time, price, quantity, direction, security) and turns it into a
 * single-tick OneTickDataBar. The bar can be stamped with the trade's own time, a given time, or
 * the time aligned to an interval.
 */
using System;
using System.Xml.Serialization;

namespace BraneTro.DataSource
{
	public class Trade : ITrade, IEquatable<ITrade>, ICloneable
	{
		public TradeNumber TradeNo { get; set; }

		[XmlAttribute]
		public DateTime Date { get; set; }

		[XmlAttribute]
		public double Price { get; set; }

		[XmlAttribute]
		public double Quantity { get; set; }

		[XmlIgnore]
		public double QuantityInLots
		{
			get
			{
                IDataSourceSecurity sec = Security;
                // Divides quantity by the security's LotSize and rounds through
                // DataSourceSecurityHelper. Without a security, the raw quantity is returned.
                return sec != null ? DataSourceSecurityHelper.RoundLots(sec, Quantity / Security.LotSize) : Quantity;
			}
		}

		public TradeDirection Direction { get; set; }

		[XmlIgnore]
		public double OpenInterest { get; set; }

		[XmlIgnore]
		public double Volume => Price * Quantity;

		public IDataSourceSecurity Security { get; set; }

		public string SecurityName => Security != null ? Security.Name : string.Empty;

		public override string ToString()
		{
			return TradeNo + ":" + SecurityName + ":" + Price + ":" + Date + ":" + Quantity;
		}

		#region IEquatable<Trade> members

		public bool Equals(ITrade other)
		{
			// Trades match on TradeNo. The security is compared only when the other side is also a
			// Trade, so other ITrade implementations match on number alone.
			return other != null && TradeNo == other.TradeNo && (!(other is Trade) || Equals(((Trade) other).Security, Security));
		}

		#endregion

		public object Clone()
		{
			// MemberwiseClone is shallow, so the copy shares the same Security and other reference
			// members.
			return MemberwiseClone();
		}

		/// <summary>
		/// Приведение к бару с объемом формирования интервала с обязательным указанием времени на границу диапазона
		/// </summary>
		public virtual IDataBar ToBar(Interval interval)
		{
			// Only the time is aligned, by the interval's AlignTradeDate; price, quantity,
			// interest, number and direction pass through unchanged.
			return new OneTickDataBar(Security, interval.AlignTradeDate(Date), Price, Quantity, OpenInterest, TradeNo, Direction);
		}

	    /// <summary>
		/// Приведение к бару с указанным временем
		/// </summary>
		public IDataBar ToBar(DateTime dateTime)
		{
			return new OneTickDataBar(Security, dateTime, Price, Quantity, OpenInterest, TradeNo, Direction);
		}

		/// <summary>
		/// Приведение к бару с оригинальным временем
		/// </summary>
		public IDataBar ToOneTickBar()
		{
			return new OneTickDataBar(Security, Date, Price, Quantity, OpenInterest, TradeNo, Direction);
		}
	}
}
