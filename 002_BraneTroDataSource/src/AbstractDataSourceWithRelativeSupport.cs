/*
 * Serves as a base for data sources that take market data from a parent source and run trading
 * themselves. Security, trade-place and expiration queries go to the parent when one is set, and
 * fall back to the base implementation when the parent is null or returns null. New orders are
 * validated, optionally balance-checked and then routed: fictitious types go to the base class,
 * Limit, None and Market go to the abstract NewLimitOrder, and every other type goes to the
 * ConditionalHelper. Cancels follow the same split. The ConditionalHelper exists only after
 * OnAfterLoadOrders has run, so order calls made before orders are loaded have no helper to use.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using static BraneTro.DataSource.OrderParameters;
using static BraneTro.DataSource.Order;
using static BraneTro.DataSource.ICommentInfo;
using BraneTro.DataSource;
using BraneTro.DataSource.Entity;
using BraneTro.Logging;
using BraneTro.Utils;
using System.Diagnostics.Contracts;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Класс-помощник для источника данных, с поддержкой наследуемого источника данных.
    /// При обращении к рыночным данным - обращается к родительскому источнику данных.
    /// При обращении к операция связанные с торговлей - выполняет сам, по совместительству работает
    /// как менеджер ордеров, хранит информацию в своей БД состояния ордеров(коллекции ордеров, коллекции сделок).
    /// </summary>
    public abstract class AbstractDataSourceWithRelativeSupport<T> : AbstractDataSource<T>, IConditionalHelperFeedback, ITradeSource, IDataSource, ISecuritiesInfo, IConnectable, IRelatedOrdersSupport where T : BaseSecurity, new()
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<AbstractDataSourceWithRelativeSupport<T>>();
        /// <summary>
        /// Source for market-data queries; when null, every forwarding method uses its own base
        /// implementation.
        /// </summary>
        private readonly AbstractDataSourceWithRelativeSupport<T> m_parent;
        /// <summary>
        /// Created in OnAfterLoadOrders and null before that, which is why OnDispose uses a
        /// null-conditional call on it.
        /// </summary>
        private ConditionalHelper m_condHelper;

        /// <summary>
        /// The flags are stored as given; UseTrading is asserted by every order method, and
        /// UseMarketData decides whether security data is refreshed after connecting.
        /// </summary>
        protected AbstractDataSourceWithRelativeSupport(string name, string tpName, bool useMarketData, bool useTrading, string baseDataFolder, AbstractDataSourceWithRelativeSupport<T> parent)
            : base(name, tpName, baseDataFolder)
        {
            UseMarketData = useMarketData;
            UseTrading = useTrading;
            m_parent = parent;
        }

        /// <summary>
        /// Освободить ресурсы
        /// </summary>
        protected override void OnDispose()
        {
            // The conditional helper is disposed before the base class, and is skipped if orders
            // were never loaded.
            m_condHelper?.Dispose();

            base.OnDispose();
        }

        protected override bool UseParallelAfterConnect => true;
        protected override bool UpdateSecurityDataAfterConnect => UseMarketData;

        #region Только промежуточные методы для MarketDataHelper
        /// <summary>
        /// Each override asks the parent first; a null parent or a null answer from it falls
        /// through to the base version.
        /// </summary>
        public override IEnumerable<IDataSourceSecurity> GetSecurities(string filter, ActiveType activeType, string placeId, NewSecuritiesInfo newInfos = null, bool exactMatch = false)
        {
            return m_parent?.GetSecurities(filter, activeType, placeId, newInfos, exactMatch) ?? base.GetSecurities(filter, activeType, placeId, newInfos, exactMatch);
        }

        public override IDataSourceSecurity GetSecurityById(string id)
        {
            return m_parent?.GetSecurityById(id) ?? base.GetSecurityById(id);
        }

        public override ISecurityData GetSecurityData(IDataSourceSecurity security)
        {
            // The parent is used here only when it is a MarketDataHelper; otherwise the base
            // version answers.
            return (m_parent as MarketDataHelper)?.GetSecurityData(security) ?? base.GetSecurityData(security);
        }

        public override IEnumerable<System.DateTime> GetExpirations(IDataSourceSecurity baseSecurity)
        {
            return m_parent?.GetExpirations(baseSecurity) ?? base.GetExpirations(baseSecurity);
        }

        public override IEnumerable<System.DateTime> GetExpirations(string placeId = null, ActiveType activeType = ActiveType.Futures)
        {
            return m_parent?.GetExpirations(placeId, activeType) ?? base.GetExpirations(placeId, activeType);
        }

        public override IDataSourceTradePlace GetTradePlaceById(string id)
        {
            return m_parent?.GetTradePlaceById(id) ?? base.GetTradePlaceById(id);
        }

        public override IEnumerable<IDataSourceTradePlace> GetTradePlaces(bool onlyAllowedTrade)
        {
            return m_parent?.GetTradePlaces(onlyAllowedTrade) ?? base.GetTradePlaces(onlyAllowedTrade);
        }

        public override ActiveType GetSupportActiveTypes()
        {
            return m_parent?.GetSupportActiveTypes() ?? base.GetSupportActiveTypes();
        }
        #endregion

        protected override bool IsOrdersExpiredAlwaysAfterConnect => true;
        protected override bool IsEqOrdersExpiredAlwaysAfterConnect => false;

        protected override void OnAfterLoadOrders()
        {
            // AddOrderInfo is passed as the callback, so orders produced by the conditional helper
            // are recorded in this source's own order collections.
            m_condHelper = new ConditionalHelper(this, AddOrderInfo);
        }

        /// <summary>
        /// Stop and take prices are not rounded or balance-checked here, and parameters is not
        /// used; the request goes straight to the conditional helper after the common checks.
        /// </summary>
        public TradeNumber NewRelatedOrder(
            IDataSourceSecurity security,
            Account account,
            bool isBuy,
            double stopPrice,
            double takePrice,
            double? slippage,
            double quantity,
            ICommentInfoWithPortfolio comment,
            System.DateTime endDate,
            OrderParameters parameters)
        {
            Contract.Assert(UseTrading);
            CheckOrder(false);
            CheckOrder(security, account, isBuy, quantity, comment);

            LoggerManager.Debug(s_log, "[{0}] NewRelatedOrder: {1}:{2}:{3}:{4}:{5}:{6}:{7}",
                Name, security, isBuy, stopPrice, takePrice, slippage, quantity, comment);

            // m_condHelper must already exist, so this needs OnAfterLoadOrders to have run first.
            return m_condHelper.NewRelatedOrder(security, account, isBuy, stopPrice, takePrice, slippage, quantity, comment, endDate);
        }

        /// <summary>
        /// Действительно ли нужно перемаппивать все данные при первом подлючении.
        /// </summary>
        protected override bool ExpireAllSecuritiesOnLoad => true;
        public virtual bool IsRelatedEnabled => true;

        /// <summary>
        /// Common entry point for every order type; the checks run first and the order type then
        /// picks the handler.
        /// </summary>
        public override TradeNumber NewOrder(
            IDataSourceSecurity security,
            Account account,
            OrderType type,
            bool isBuy,
            double? price,
            double? slippage,
            double quantity,
            ICommentInfoWithPortfolio comment,
            System.DateTime endDate,
            OrderParameters parameters)
        {
            Contract.Assert(UseTrading);
            CheckOrder(false);
            CheckOrder(security, account, isBuy, quantity, comment);

            LoggerManager.Debug(s_log, "[{0}] NewOrder: {1}:{2}:{3}:{4}:{5}:{6}:{7}",
                Name, security, type, isBuy, price, slippage, quantity, comment);

            // A comment, when present, must describe the same order type as the request.
            Contract.Assert(comment == null || type == comment.OrderType);

            // A null price is treated as 0 before rounding to the security's price step; this
            // rounded value is used for the balance check and for conditional orders.
            var priceNoSlippage = DataSourceSecurityHelper.RoundPrice(security, price ?? 0.0);

            // The balance and pretrade check is skipped only when the DonotCheckBalance bit is set
            // in parameters.
            if ((parameters & DonotCheckBalance) == 0)
            {
                m_pretradeHelper.CheckOrder(security, account, type, isBuy, priceNoSlippage, quantity, comment);
            }

            // не транслируем фиктивные типы ордеров другим источникам
            if (OrderTypeHelper.IsFictitious(type))
                return base.NewOrder(security, account, type, isBuy, price, slippage, quantity, comment, endDate, parameters);

            // Fictitious types have already returned above, so only real types reach this switch.
            switch (type)
            {
                case OrderType.Limit:
                case OrderType.None:
                case OrderType.Market:
                    // The unrounded price, which may be null, is passed on; rounding is left to
                    // the NewLimitOrder implementation.
                    return NewLimitOrder(security, account, type, isBuy, price, quantity, comment, endDate);

                default:
                    // Stop and other conditional types are kept locally by the conditional helper
                    // instead of being sent to the broker.
                    return NewConditionOrder(security, account, type, isBuy, slippage, quantity, comment, endDate, priceNoSlippage);
            }
        }

        /// <summary>
        /// Derived classes can override this to handle conditional orders differently; the default
        /// queues the order in the conditional helper.
        /// </summary>
        protected virtual TradeNumber NewConditionOrder(IDataSourceSecurity security, Account account, OrderType type, bool isBuy, double? slippage, double quantity, ICommentInfoWithPortfolio comment, System.DateTime endDate, double priceNoSlippage)
        {
            // A missing slippage becomes zero before the order is queued.
            var s = slippage ?? 0.0f;
            LoggerManager.Debug(s_log, "[{0}] add new condition order to helper queue", Name);
            return m_condHelper.NewOrder(security, account, type, isBuy, priceNoSlippage, s, quantity, comment, endDate);
        }

        /// <summary>
        /// Отправить заявку на создание ордера.
        /// При успешном создании заявки - ордер появится в списке AllOrders.
        /// В обработчиках событий может прийти/прийдет сообщение.
        /// </summary>
        protected abstract TradeNumber NewLimitOrder(
            IDataSourceSecurity security,
            Account account,
            OrderType type,
            bool isBuy,
            double? price,
            double quantity,
            ICommentInfo comment,
            System.DateTime endDate);

        public override void CancelOrder(OrderInfo order, OrderParameters parameters)
        {
            Contract.Assert(UseTrading);

            CheckOrder(true);

            LoggerManager.Debug(s_log, "[{0}] CancelOrder: {1}:{2}",
                Name, order.Id, order.OrderType);

            if (OrderTypeHelper.IsFictitious(order.OrderType))
            {
                base.CancelOrder(order, parameters);
                return;
            }

            // Orders held by the conditional helper were never sent to the broker, so they are
            // cancelled locally.
            if (m_condHelper.ContainsOrder(order.Id))
            {
                // если это ордер condition, то используем m_condHelper
                var res = m_condHelper.CancelOrder(order);
                var resMsg = RM.GetString(res ? "TradableHelper.CancelSuccess" : "TradableHelper.CantCancel");
                var trInfo = GetTransactionByOrder(order.Id);
                // The result is reported through the callback helper; when no transaction matches
                // the order, transaction id 0 and null info are sent, and the error flag is the
                // inverse of the cancel result.
                m_callbackHelper.OperationMessageReceived(trInfo?.Id ?? (TradeNumber)0, string.Format(resMsg, order.Id), !res, true, order.Id, trInfo?.Info);
            }
            else
            {
                // Any order the conditional helper does not hold is assumed to be live at the
                // broker.
                CancelOrderAtBroker(order);
            }
        }

        /// <summary>
        /// Implemented by derived classes to send the cancel request to the real broker.
        /// </summary>
        protected abstract void CancelOrderAtBroker(OrderInfo order);

        protected bool UseMarketData { get; }
        protected bool UseTrading { get; }
    }
}
