/*
 * Extension helpers that copy, compare, test, format and clear order comments. Comment data sits
 * in three layers: the base strings and container id, optional portfolio fields on
 * ICommentInfoWithPortfolio, and optional order fields on IExtendedOrderInfo. Every helper handles
 * the plain fields first and touches an optional layer only when the object implements that
 * interface. CopyTo relies on CopyCommentTo for the comment part, and IsCommentEquals backs
 * CommentInfo.Equals.
 */
using System.Diagnostics.Contracts;
namespace BraneTro.DataSource
{
    public static class CommonOrderInfoUtils
    {
        /// <summary>
        /// A null source returns null, and a null target returns a clone of the source instead.
        /// Stop, take, slippage and order type are copied only when both sides implement
        /// IExtendedOrderInfo; the returned object is the target itself.
        /// </summary>
        public static ICommonOrderInfo CopyTo(this ICommonOrderInfo from, ICommonOrderInfo to)
        {
            if (from == null)
                return null;

            if (to == null)
            {
                return (ICommonOrderInfo)from.Clone();
            }

            from.CopyCommentTo(to);
            to.IsBuy = from.IsBuy;
            to.OrderPrice = from.OrderPrice;

            IExtendedOrderInfo fromExt = from as IExtendedOrderInfo;
            IExtendedOrderInfo toExt = to as IExtendedOrderInfo;
            if (fromExt == null || toExt == null)
                return to;

            toExt.Slippage = fromExt.Slippage;
            toExt.OrderType = fromExt.OrderType;
            toExt.StopPrice = fromExt.StopPrice;
            toExt.TakePrice = fromExt.TakePrice;
            return to;
        }

        /// <summary>
        /// Any non-empty TradeName, Signal or Note, or a non-zero portfolio order id, counts as a
        /// comment; ContainerId doesn't.
        /// </summary>
        public static bool IsHasComment(this ICommentInfo info)
        {
            bool hasComment = !string.IsNullOrEmpty(info.TradeName) ||
                              !string.IsNullOrEmpty(info.Signal) ||
                              !string.IsNullOrEmpty(info.Note);

            ICommentInfoWithPortfolio infoWithPortfolio = info as ICommentInfoWithPortfolio;
            if (infoWithPortfolio != null)
                hasComment |= infoWithPortfolio.PortfolioOrderId != 0;
            return hasComment;
        }

        public static bool IsNullOrEmpty(this ICommentInfo info)
        {
            return info == null || !info.IsHasComment();
        }

        /// <summary>
        /// Portfolio ids are compared first, and only when both sides carry them. After that, two
        /// nulls are equal, a single null isn't, and the three strings are compared ordinally.
        /// ContainerId, Slippage and OrderType play no part.
        /// </summary>
        public static bool IsCommentEquals(this ICommentInfo from, ICommentInfo to)
        {
            ICommentInfoWithPortfolio fromInfo = from as ICommentInfoWithPortfolio;
            ICommentInfoWithPortfolio toInfo = to as ICommentInfoWithPortfolio;
            if (fromInfo != null && toInfo != null)
            {
                if (fromInfo.PortfolioOrderId != toInfo.PortfolioOrderId)
                    return false;
            }

            if (from == null && to == null)
                return true;

            if (from == null || to == null)
                return false;

            return from.TradeName == to.TradeName &&
                   from.Signal == to.Signal &&
                   from.Note == to.Note;
        }

        /// <summary>
        /// With a null source, the target's strings become null and ContainerId becomes 0. Its
        /// portfolio fields stay as they were, because those are copied only when both sides
        /// implement ICommentInfoWithPortfolio.
        /// </summary>
        public static void CopyCommentTo(this ICommentInfo from, ICommentInfo to)
        {
            Contract.Assert(to != null, "Недопустимо передавать null в аргументе 'to'.");

            if (from == null)
            {
                to.TradeName = null;
                to.Signal = null;
                to.Note = null;
                to.ContainerId = 0;
            }
            else
            {
                to.TradeName = from.TradeName;
                to.Signal = from.Signal;
                to.Note = from.Note;
                to.ContainerId = from.ContainerId;
            }

            ICommentInfoWithPortfolio fromWithPort = from as ICommentInfoWithPortfolio;
            ICommentInfoWithPortfolio toWithPort = to as ICommentInfoWithPortfolio;
            if (fromWithPort == null || toWithPort == null)
                return;

            toWithPort.PortfolioOrderId = fromWithPort.PortfolioOrderId;
            toWithPort.Slippage = fromWithPort.Slippage;
            toWithPort.OrderType = fromWithPort.OrderType;
        }

        /// <summary>
        /// Joins TradeName and Signal with a dot and, for portfolio comments, wraps the result with
        /// id, order type and slippage; a non-empty note is appended. Example: id 42, names T and
        /// S, note n gives "42 | T.S |ot=…|sp=… | n"; null names give ".".
        /// </summary>
        public static string GetCommentString(this ICommentInfo info)
        {
            if (info == null)
                return string.Empty;

            string comment = info.TradeName + "." + info.Signal;

            ICommentInfoWithPortfolio infoWithPortfolio = info as ICommentInfoWithPortfolio;
            if (infoWithPortfolio != null)
                comment =
                    $"{infoWithPortfolio.PortfolioOrderId} | {comment} |ot={infoWithPortfolio.OrderType}|sp={infoWithPortfolio.Slippage}";

            if (!string.IsNullOrEmpty(info.Note))
                comment += " | " + info.Note;
            return comment;
        }

        /// <summary>
        /// Resets the strings, ContainerId and portfolio id; Slippage and OrderType keep their
        /// values.
        /// </summary>
        public static void Clear(this ICommentInfo info)
        {
            if (info == null)
                return;

            info.TradeName = info.Signal = info.Note = null;
            info.ContainerId = 0;

            var infoWithPortfolio = info as ICommentInfoWithPortfolio;
            if (infoWithPortfolio != null)
            {
                infoWithPortfolio.PortfolioOrderId = 0;
            }

        }
    }
}
