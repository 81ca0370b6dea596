/*
 * Extends Order with broker-side data: an extended info object, extra ids, a session number and an
 * account. The extended info is always held as a private clone, taken in the constructor, in
 * UpdateInfo and in Clone, so later changes to the caller's object are not seen. PriceId is
 * recalculated from Security and that info on every read.
 */
using System;
using System.Diagnostics.Contracts;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Представление информации об ордере
    /// </summary>
    public class OrderInfo : Order, IAccountInfo, ICloneable
    {
        /// <summary>
        /// Дополнительная информация об ордере
        /// </summary>
        public IExtendedOrderInfo Info
        {
            get;
            private set;
        }

        /// <summary>
        /// Внутренний идентификатор (присвоенный брокером)
        /// </summary>
        public TradeNumber InternalId
        {
            get;
            set;
        }
        
        public TradeNumber TransitiveId
        {
            get; 
            set;
        }

        /// <summary>
        /// Номер торговой сессии
        /// </summary>
        public int SessionId
        {
            get;
            set;
        }

        public Account Account
        {
            get;
            set;
        }
        
        /// <summary>
        /// Account code and name fall back to an empty string when no account is set.
        /// </summary>
        public string AccountCode => Account != null ? Account.Id : string.Empty;

        public string AccountName => Account != null ? Account.Name : string.Empty;

        public int PriceId => MakePriceId();

        /// <summary>
        /// info must not be null; its clone, not the instance passed in, is stored.
        /// </summary>
        public OrderInfo(IExtendedOrderInfo info)
        {
            Contract.Assert(info != null);
            Info = (IExtendedOrderInfo)info.Clone();
        }

        public void UpdateInfo(IExtendedOrderInfo info)
        {
            Contract.Assert(info != null);
            Info = (IExtendedOrderInfo)info.Clone();
        }

        /// <summary>
        /// Uses the order price first. When that yields 0 on a non-limit order that has a stop
        /// price, the stop price is used instead.
        /// </summary>
        private int MakePriceId()
        {
            var res = DataSourceSecurityHelper.MakePriceId(Security, Info.OrderPrice);
            if (res == 0 && !IsLimitOrder && Info.StopPrice.HasValue)
                res = DataSourceSecurityHelper.MakePriceId(Security, Info.StopPrice.Value);
            return res;
        }

        /// <summary>
        /// Дополнительная проверка необходимости модификации ордера
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public virtual bool AdditionalCheckNeedModify(OrderInfo info)
        {
            return false;
        }

        /// <summary>
        /// MemberwiseClone shares Security, Account and the ids with the original; only Info is
        /// copied again, so the two orders can change their extended data independently.
        /// </summary>
        public object Clone()
        {
            var clone = (OrderInfo)MemberwiseClone();
            clone.Info = (IExtendedOrderInfo)Info.Clone();
            return clone;
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}", Id, Status, Info.IsBuy, Info.OrderPrice, Quantity, RestQuantity, CommonOrderInfoUtils.GetCommentString(Info));
        }
    }

    public static class OrderTypeHelper
    {
        /// <summary>
        /// True for the four fictitious order types only.
        /// </summary>
        public static bool IsFictitious(this OrderType t)
        {
            return t == OrderType.Fictitious ||
                   t == OrderType.FictitiousFall ||
                   t == OrderType.FictitiousGrowth ||
                   t == OrderType.FictitiousLimit;
        }
    }
}
