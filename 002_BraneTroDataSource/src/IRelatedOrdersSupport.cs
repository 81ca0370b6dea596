/*
 * A trade source that places related orders: a stop and a take for one position, kept together.
 */
namespace BraneTro.DataSource
{
    public interface IRelatedOrdersSupport
    {
        bool IsRelatedEnabled { get; }

        TradeNumber NewRelatedOrder(IDataSourceSecurity security, Account account, bool isBuy, double stopPrice, double takePrice,
            double? slippage, double quantity, ICommentInfoWithPortfolio comment, System.DateTime endDate, OrderParameters parameters);
    }
}
