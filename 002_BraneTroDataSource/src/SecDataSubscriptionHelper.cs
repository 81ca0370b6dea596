/*
 * Holds three protected events, for trades, financial info and queue changes. Subclasses raise
 * them through the Fire methods, which do nothing when no one is subscribed. The Has properties
 * let callers check for listeners before building data to send.
 */
using System.Collections.Generic;

namespace BraneTro.DataSource
{
    public class SecDataSubscriptionHelper
    {
        protected event NewFinInfoDelegate NewFinInfoEvent;

        protected event BlockTradeDelegate BlockTradeReceived;

        protected event NetQueueDelegate NetQueueEvent;

        public bool HasFinInfoSubscribers => NewFinInfoEvent != null;

        public bool HasTradesSubscribers => BlockTradeReceived != null;

        public bool HasQueueSubscribers => NetQueueEvent != null;

        /// <summary>
        /// True if any one of the three events has a subscriber.
        /// </summary>
        protected bool HasSubscribers => (NewFinInfoEvent != null || BlockTradeReceived != null) || NetQueueEvent != null;

        protected void FireTradeEvent(ISecurityData data, TradeDataOperation operation, IEnumerable<ITrade> trade)
        {
            BlockTradeReceived?.Invoke(data, operation, trade);
        }

        protected void FireFinInfoEvent(ISecurityData data, FinInfo info)
        {
            NewFinInfoEvent?.Invoke(data, info);
        }

        protected void FireQueueEvent(ISecurityData data, QueueDataOperation operation, IList<QueueData> queueElements)
        {
            NetQueueEvent?.Invoke(data, operation, queueElements);
        }
    }
}
