/*
 * Order comment extended with the order side, limit price and optional stop and take prices, built
 * on CommentInfoWithPortfolioId. It is filled either from another comment, whose order fields
 * aren't copied, or by parsing a comment string. CommonOrderInfoUtils.CopyTo copies these extra
 * fields when both objects are of this kind.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace BraneTro.DataSource
{
    [DataContract(IsReference = true)]
    public class ExtendedOrderInfo : CommentInfoWithPortfolioId, IExtendedOrderInfo
    {
        [DataMember]
        public bool IsBuy
        {
            get;
            set;
        }

        [DataMember]
        public double OrderPrice
        {
            get;
            set;
        }

        [DataMember]
        public double? StopPrice
        {
            get;
            set;
        }

        [DataMember]
        public double? TakePrice
        {
            get;
            set;
        }

        public ExtendedOrderInfo()
        {
        }

        /// <summary>
        /// Copies the comment and, when present, its portfolio fields; IsBuy, OrderPrice and the
        /// stop and take prices stay at their defaults.
        /// </summary>
        public ExtendedOrderInfo(ICommentInfo comment)
        {
            comment.CopyCommentTo(this);
        }

        public ExtendedOrderInfo(string comment)
            : base(comment)
        {
        }

        /// <summary>
        /// Invariant culture keeps OrderPrice formatted with a dot on any locale.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "OrderType:{0}; ContainerId:{1}; PortfolioOrderId:{2}; IsBuy:{3}; OrderPrice:{4}; TradeName:{5}", OrderType, ContainerId, PortfolioOrderId, IsBuy, OrderPrice, TradeName ?? "NULL");
        }
    }
}
