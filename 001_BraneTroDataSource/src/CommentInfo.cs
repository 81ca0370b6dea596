/*
 * Order comment objects: CommentInfo holds a trade name, signal, note and container id, and
 * CommentInfoWithPortfolioId adds a portfolio order id, slippage and order type. The subclass can
 * also be built by parsing a compact comment string in one of three formats. CommentInfo.Equals
 * uses that parser when compared with a plain string. Copying between comment objects goes through
 * CopyCommentTo, and equality goes through IsCommentEquals.
 */
using System;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    [DataContract(IsReference = true)]
    public class CommentInfo : ICommentInfo
    {
        [DataMember]
        public int ContainerId
        {
            get;
            set;
        }

        [DataMember]
        public string Note
        {
            get;
            set;
        }

        [DataMember]
        public string Signal
        {
            get;
            set;
        }

        [DataMember]
        public string TradeName
        {
            get;
            set;
        }

        public CommentInfo()
        {
        }

        public CommentInfo(string signal)
        {
            Signal = signal;
        }

        /// <summary>
        /// A string argument is parsed into a comment first, so a comment can be compared with its
        /// text form; any other non-comment object is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var str = obj as string;
            if (str != null)
                return CommonOrderInfoUtils.IsCommentEquals(this, new CommentInfoWithPortfolioId(str));

            var commentInfo = obj as ICommentInfo;
            return commentInfo != null && CommonOrderInfoUtils.IsCommentEquals(this, commentInfo);
        }

        /// <summary>
        /// XORs ContainerId with the hashes of the non-null strings; null strings add nothing.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = ContainerId;
            if (TradeName != null)
                hash ^= TradeName.GetHashCode();
            if (Signal != null)
                hash ^= Signal.GetHashCode();
            if (Note != null)
                hash ^= Note.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            return $"ContainerId:{ContainerId}; TradeName={TradeName ?? "NULL"}; Signal={Signal ?? "NULL"}; Note={Note ?? "NULL"}";
        }
    }

    [DataContract(IsReference = true)]
    public class CommentInfoWithPortfolioId : CommentInfo, ICommentInfoWithPortfolio
    {
        private long m_portfolioOrderId;

        [DataMember]
        public long PortfolioOrderId
        {
            get
            {
                return m_portfolioOrderId;
            }
            set
            {
                m_portfolioOrderId = value;
            }
        }

        [DataMember]
        public double? Slippage
        {
            get;
            set;
        }

        [DataMember]
        public OrderType OrderType
        {
            get;
            set;
        }

        protected CommentInfoWithPortfolioId()
        {
        }

        public CommentInfoWithPortfolioId(ICommentInfo comment)
        {
            comment.CopyCommentTo(this);
        }

        /// <summary>
        /// Portfolio fields are set before CopyCommentTo runs. When comment itself carries
        /// portfolio data, its id, slippage and type replace the arguments, so the arguments
        /// survive only for a plain comment.
        /// </summary>
        public CommentInfoWithPortfolioId(ICommentInfo comment, long portfolioId, OrderType type, double? slippage = null)
        {
            PortfolioOrderId = portfolioId;
            Slippage = slippage;
            OrderType = type;
            comment.CopyCommentTo(this);
        }

        /// <summary>
        /// Empty or null text, or text with fewer fields than its format, leaves every field at its
        /// default. A failed number parse leaves the id at 0 and slippage null; slippage is parsed
        /// with FormatUtils.DefaultFormatProvider.
        /// </summary>
        public CommentInfoWithPortfolioId(string comment)
        {
            if (string.IsNullOrEmpty(comment))
                return;

            // The "&" format holds only the portfolio order id, e.g. "&42" gives id 42.
            if (comment.StartsWith("&"))
            {
                long.TryParse(comment.Substring(1), out m_portfolioOrderId);
            }
            else if (comment.StartsWith("$") && comment.Length > 3)
            {
                // In the "$" format, the character after "$" is skipped and the rest splits on '#'
                // into id, trade name, an unused field, slippage and signal. Example:
                // "$x42#T#y#0.5#S" gives id 42, TradeName T, slippage 0.5, Signal S.
                var split = comment.Substring(2).Split('#');
                if (split.Length < 5)
                    return;
                Contract.Assert(split.Length == 5);
                long.TryParse(split[0], out m_portfolioOrderId);
                TradeName = split[1];
                double slippage;
                if (double.TryParse(split[3], System.Globalization.NumberStyles.Float, FormatUtils.DefaultFormatProvider, out slippage))
                    Slippage = slippage;
                Signal = split[4];
            }
            else
            {
                // The default format splits on '#' into id, an unused field, slippage and signal;
                // the trade name is the signal's text before its first dot. Example:
                // "42#y#0.5#T.Buy" gives id 42, slippage 0.5, TradeName T, Signal T.Buy.
                var split = comment.Split('#');
                if (split.Length < 4)
                    return;
                Contract.Assert(split.Length == 4);

                long.TryParse(split[0], out m_portfolioOrderId);
                var sig = split[3];
                var len = sig.IndexOf('.');
                if (len > 0)
                    TradeName = sig.Substring(0, len);
                Signal = sig;
                double slippage;
                if (double.TryParse(split[2], System.Globalization.NumberStyles.Float, FormatUtils.DefaultFormatProvider, out slippage))
                    Slippage = slippage;
            }
        }

        /// <summary>
        /// Shallow copy of all fields.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Lists only order type, container id, portfolio id and trade name.
        /// </summary>
        public override string ToString()
        {
            return $"OrderType:{OrderType}; ContainerId:{ContainerId}; PortfolioOrderId:{PortfolioOrderId}; TradeName:{TradeName ?? "NULL"}";
        }
    }
}
