/*
 * Holds a storable copy of a trade, keyed by its TradeNumber through the Key text column.
 * FromTrade copies a TradeWithOwner in, zeroing a NaN price, quantity or commission and clamping
 * the date into the SqlDateTime range. ToTrade rebuilds a TradeWithOwner marked IsRestored,
 * looking up account and security through the portfolio source.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SqlTypes;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

using Microsoft.Extensions.Logging;

using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource.Entity
{
	[DataContract(IsReference = true)]
	[Table("CachedTradeInfoes")]
	public class CachedTradeInfo : ITypeWithId<TradeNumber>
	{
		#region ITypeWithId<TradeNumber> Members

		[NotMapped]
		public TradeNumber Id { get; set; }

		#endregion

		#region Key

		[Key]
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		[DataMember]
		[MaxLength(64)]
		public virtual string Key
		{
			get
			{
				return Id.ToString();
			}
			set
			{
				Id = new TradeNumber(value, true);
			}
		}

		#endregion

		/// <summary>
		/// Kept as plain text with no TradeNumber counterpart; ToTrade parses it back.
		/// </summary>
		[DataMember]
		public string OrderId { get; set; }

		private DateTime m_date;

		[DataMember]
		public DateTime Date
		{
			get
			{
				return m_date;
			}
			set
			{
				// Rejects dates outside the SqlDateTime range; FromTrade clamps dates into that
				// range.
				Contract.Assert(value >= (DateTime)SqlDateTime.MinValue && value <= (DateTime)SqlDateTime.MaxValue);
				m_date = value;
			}
		}

		[DataMember]
		public double Price { get; set; }

		[DataMember]
		public double Quantity { get; set; }

		[DataMember]
		public bool IsBuy { get; set; }

		[DataMember]
		public double Commission { get; set; }

		[DataMember]
		public string CommissionCurrency { get; set; }

		[DataMember]
		public CachedCommentInfo Info { get; set; }

		public CachedTradeInfo()
		{
			Info = new CachedCommentInfo();
		}

		private static readonly ILogger s_log = LoggerManager.GetLogger<CachedTradeInfo>();

		/// <summary>
		/// The trade must carry an Account and a Security, since both are dereferenced. The warning
		/// shows which of price, quantity and commission were NaN.
		/// </summary>
		public void FromTrade(TradeWithOwner trade)
		{
			CommonOrderInfoUtils.CopyCommentTo(trade.Info, Info);

			Id = trade.Id;
			OrderId = trade.OrderId.ToString();
			var isNanPrice = DoubleUtil.IsNaN(trade.Price);
			Price = isNanPrice ? 0 : trade.Price;
			var isNanQuantity = DoubleUtil.IsNaN(trade.Quantity);
			Quantity = isNanQuantity ? 0 : trade.Quantity;
			IsBuy = trade.IsBuy;
			m_date = trade.Date; // the field, as the setter asserts the range that is clamped below
			var isNanCommission = DoubleUtil.IsNaN(trade.Commission);
			Commission = isNanCommission ? 0 : trade.Commission;
			CommissionCurrency = trade.CommissionCurrency;
			if (isNanPrice | isNanQuantity | isNanCommission)
				s_log.Warn($"Invalid trade {Id} {isNanPrice}:{isNanQuantity}:{isNanCommission}");
			Info.Account = trade.Account.Id;
			Info.SecurityId = trade.Security.Id;

			if (Date < (DateTime)SqlDateTime.MinValue)
			{
				Date = (DateTime)SqlDateTime.MinValue;
			}
			else if (Date > (DateTime)SqlDateTime.MaxValue)
			{
				Date = (DateTime)SqlDateTime.MaxValue;
			}
		}

		/// <summary>
		/// Unlike the order version, the security lookup runs even for a null SecurityId before
		/// falling back to a stub. ds must implement ISecuritiesInfo for the cast to succeed.
		/// </summary>
		public TradeWithOwner ToTrade(IPortfolioSourceBase ds)
		{
			var account = ds.GetAccountOrStub(Info.Account);
			var sec = ((ISecuritiesInfo)ds).GetSecurityById(Info.SecurityId) ?? Security.MakeSecurityStub(Info.SecurityId);
			System.Diagnostics.Debug.Assert(sec != null);
			return new TradeWithOwner(Info)
			{
				Id = Id,
				OrderId = new TradeNumber(OrderId, true),
				Account = account,
				Security = sec,
				Date = Date,
				Price = Price,
				IsBuy = IsBuy,
				Quantity = Quantity,
				Commission = Commission,
				CommissionCurrency = CommissionCurrency,
				IsRestored = true
			};
		}
	}
}
