/*
 * Holds a storable copy of an order for the cache database and XML files. TradeNumber values live
 * in NotMapped properties, while string properties that format and parse them are what Entity
 * Framework and the data contract serializer store. FromOrder fills the entity from a live
 * OrderInfo, replacing NaN numbers with zero and clamping dates into the SqlDateTime range.
 * ToOrder rebuilds an OrderInfo, resolving account and security through the portfolio source.
 * IsNeedModify compares the stored copy with an incoming order so the caller can decide whether to
 * overwrite it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SqlTypes;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

using Microsoft.Extensions.Logging;

using BraneTro.Logging;
using BraneTro.Utils;
using BraneTro.Utils.Cache;
// ReSharper disable ArrangeStaticMemberQualifier

namespace BraneTro.DataSource.Entity
{
	[DataContract(IsReference = true)]
	[KnownType(typeof(CachedExtendedOrderInfo))]
	[Table("CachedOrderInfoes")]
	public class CachedOrderInfo : ITypeWithId<TradeNumber>
	{
		#region ITypeWithId<TradeNumber> Members

		/// <summary>
		/// Not stored directly; Key carries it to the database and to XML.
		/// </summary>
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

		#region InternalId

		[NotMapped]
		public TradeNumber InternalId { get; set; }

		[DataMember]
		public string InternalIdStore
		{
			get
			{
				return InternalId.ToString();
			}
			set
			{
				InternalId = new TradeNumber(value, true);
			}
		}

		#endregion

		#region TransitiveId

		[DataMember]
		public string TransitiveId
		{
			get
			{
				return TransitiveIdReal.ToString();
			}
			set
			{
				TransitiveIdReal = new TradeNumber(value, true);
			}
		}

		[NotMapped]
		public TradeNumber TransitiveIdReal { get; set; }

		#endregion

		[DataMember]
		public int SessionId { get; set; }

		[DataMember]
		public OrderType Type { get; set; }

		[DataMember]
		public double Quantity { get; set; }

		[DataMember]
		public double RestQuantity { get; set; }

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
				// Rejects dates that the SqlDateTime type cannot hold; FromOrder clamps dates into
				// this range.
				Contract.Assert(value >= (DateTime)SqlDateTime.MinValue && value <= (DateTime)SqlDateTime.MaxValue);
				m_date = value;
			}
		}

		[DataMember]
		public DateTime ExpirationDate { get; set; }

		[DataMember]
		public OrderStatus Status { get; set; }

		[DataMember]
		public string CommissionCurrency { get; set; }

		[DataMember]
		public CachedExtendedOrderInfo Info { get; set; }

		/// <summary>
		/// Info starts non-null, so FromOrder can pass it to CopyTo and IsNeedModify can read its
		/// fields on a fresh entity.
		/// </summary>
		public CachedOrderInfo()
		{
			Info = new CachedExtendedOrderInfo();
		}

		private static readonly ILogger s_log = LoggerManager.GetLogger<CachedOrderInfo>();

		/// <summary>
		/// Rules run in order and the first match decides, so moving a check changes results. For
		/// example, a stored SessionId of 5 against an order with SessionId 3 returns false before
		/// any status or price is read. An order with SessionId -1 skips both session checks.
		/// </summary>
		public bool IsNeedModify(OrderInfo order)
		{
			if (order.SessionId >= 0 && SessionId > order.SessionId)
				return false;

			if (order.SessionId >= 0 && SessionId < order.SessionId)
				return true;

			if (Status == OrderStatus.Unknown)
				return true;

			// A zero TransitiveId on the order is not compared; only a non-zero one that differs
			// forces an update.
			if (order.TransitiveId != TradeNumber.Default && TransitiveIdReal != order.TransitiveId)
				return true;

			if (Info.IsBuy != order.Info.IsBuy)
				return true;

			if (Info.Account != order.Account.Id)
				return true;

			// When both statuses are inactive, only an incoming Cancelled gets past this point.
			if (!IsActive(Status) && !IsActive(order.Status) && order.Status != OrderStatus.Cancelled)
				return false;

			if (Status == order.Status && !IsActive(Status))
				return false;

			// A stored Cancelled is kept when the incoming order still reports an active status.
			if (IsActive(order.Status) && Status == OrderStatus.Cancelled)
				return false;

			if (InternalId != order.InternalId)
				return true;

			if (CommonOrderInfoUtils.IsHasComment(order.Info) &&
				!CommonOrderInfoUtils.IsCommentEquals(order.Info, Info))
				return true;

			// A ModificationFailed report is ignored when the stored status is Filled, Executed,
			// StopActive, ModificationFailed or Cancelled. It goes on to the field comparisons
			// when the stored status is PartlyFilled, Pending or another inactive one.
			if (order.Status == OrderStatus.ModificationFailed && (!(Status == OrderStatus.PartlyFilled || Status == OrderStatus.Pending || !IsActive(Status)) || Status == OrderStatus.Cancelled))
				return false;

			// An active order with a negative session id always refreshes the stored copy once it
			// reaches this point.
			if (order.SessionId < 0 && IsActive(order.Status))
				return true;

			if (Status != order.Status)
				return true;

			if (Quantity != order.Quantity)
				return true;

			if (RestQuantity != order.RestQuantity)
				return true;

			if (Info.OrderPrice != order.Info.OrderPrice)
				return true;

			if (Info.StopPrice != order.Info.StopPrice)
				return true;

			if (Info.TakePrice != order.Info.TakePrice)
				return true;

			return false;
		}

		/// <summary>
		/// The statuses Order counts as active (Active, Forwarding ...) and also Filled, Executed and
		/// ModificationFailed count as active here; Cancelled and Unknown do not.
		/// </summary>
		private static bool IsActive(OrderStatus status)
		{
			return Order.CheckActive(status) || status == OrderStatus.Filled || status == OrderStatus.Pending ||
				   status == OrderStatus.Executed || status == OrderStatus.StopActive ||
				   status == OrderStatus.PartlyFilled || status == OrderStatus.ModificationFailed;
		}

		/// <summary>
		/// NaN prices and quantities become 0 so they can be stored. A single warning then shows
		/// which values were NaN, in the order: order price, quantity, rest quantity, stop, take.
		/// </summary>
		public void FromOrder(OrderInfo order)
		{
			// The result of CopyTo is cast to CachedExtendedOrderInfo, so it must return that type
			// here.
			Info = (CachedExtendedOrderInfo)CommonOrderInfoUtils.CopyTo(order.Info, Info);
			var isNanOrder = DoubleUtil.IsNaN(Info.OrderPrice);
			if (isNanOrder)
				Info.OrderPrice = 0;
			var isNanStop = Info.StopPrice != null && DoubleUtil.IsNaN(Info.StopPrice.Value);
			if (isNanStop)
				Info.StopPrice = 0;
			var isNanTake = Info.TakePrice != null && DoubleUtil.IsNaN(Info.TakePrice.Value);
			if (isNanTake)
				Info.TakePrice = 0;

			Id = order.Id;
			InternalId = order.InternalId;
			TransitiveIdReal = order.TransitiveId;
			SessionId = order.SessionId;

			Type = order.OrderType;
			var isNanQuantity = DoubleUtil.IsNaN(order.Quantity);
			Quantity = isNanQuantity ? 0 : order.Quantity;
			var isNanRestQuantity = DoubleUtil.IsNaN(order.RestQuantity);
			RestQuantity = isNanRestQuantity ? 0 : order.RestQuantity;

			Status = order.Status;
			m_date = order.Date; // the field, as the setter asserts the range that is clamped below

			// If the order has no security, the previously stored SecurityId is left unchanged.
			if (order.Security != null)
				Info.SecurityId = order.Security.Id;

			Info.Account = order.Account.Id;
			ExpirationDate = order.ExpirationDate;

			// Dates outside the SqlDateTime range are clamped to the nearest bound; ExpirationDate
			// is clamped the same way below.
			if (Date < (DateTime)SqlDateTime.MinValue)
			{
				Date = (DateTime)SqlDateTime.MinValue;
			}
			else if (Date > (DateTime)SqlDateTime.MaxValue)
			{
				Date = (DateTime)SqlDateTime.MaxValue;
			}

			if (ExpirationDate < (DateTime)SqlDateTime.MinValue)
			{
				ExpirationDate = (DateTime)SqlDateTime.MinValue;
			}
			else if (ExpirationDate > (DateTime)SqlDateTime.MaxValue)
			{
				ExpirationDate = (DateTime)SqlDateTime.MaxValue;
			}

			if (isNanOrder | isNanQuantity | isNanRestQuantity | isNanStop | isNanTake)
				s_log.Warn($"Invalid order {Id} {isNanOrder}:{isNanQuantity}:{isNanRestQuantity}:{isNanStop}:{isNanTake}");
		}

		/// <summary>
		/// ds must also implement ISecuritiesInfo, or the cast below throws InvalidCastException.
		/// </summary>
		public OrderInfo ToOrder(IPortfolioSourceBase ds)
		{
			var account = ds.GetAccountOrStub(Info.Account);
			// A null SecurityId skips the lookup and goes straight to a stub; an id the source
			// does not know also falls back to a stub.
			var sec = (Info.SecurityId == null)
							? Security.MakeSecurityStub(Info.SecurityId)
							: ((ISecuritiesInfo)ds).GetSecurityById(Info.SecurityId) ?? Security.MakeSecurityStub(Info.SecurityId);
			return new OrderInfo(Info)
			{
				Id = Id,
				InternalId = InternalId,
				TransitiveId = new TradeNumber(TransitiveId, true),
				SessionId = SessionId,
				Account = account,
				Security = sec,
				OrderType = Type,
				Date = Date,
				Quantity = Quantity,
				RestQuantity = RestQuantity,
				Status = Status,
				ExpirationDate = ExpirationDate
			};
		}

	}
}
