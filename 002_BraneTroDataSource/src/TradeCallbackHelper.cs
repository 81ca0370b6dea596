/*
 * Turns data-source operation messages into TransactionInfo objects and hands them out in two
 * ways. Every message is raised through OperationInfoReceived. A callback registered for a command
 * id is called once, on that command's last message, and then dropped. Callers take an id from
 * GenerateCommandId and register a callback with RegisterCallback, and the source then reports
 * through OperationMessageReceived.
 */
namespace BraneTro.DataSource
{
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;
    using BraneTro.Logging;
    using BraneTro.Utils;

    /// <summary>
    /// This class helps to process callback from NtRADER or other datasource
    /// </summary>
    public class TradeCallbackHelper
    {
        private readonly ITradeSource m_dataSource;

        public event TransactionDelegate OperationInfoReceived;

        /// <summary>
        /// Seeded from the low 31 bits of the current tick count, so the first id is non-negative
        /// and differs between runs; each GenerateCommandId call adds one.
        /// </summary>
        int m_commandCounter = (int)(System.DateTime.Now.Ticks & int.MaxValue);
        /// <summary>
        /// Guards the increment in GenerateCommandId.
        /// </summary>
        readonly object m_tradeLocker = new object();

        readonly IDictionary<TradeNumber, TransactionDelegate> m_operationCallbacks = new Dictionary<TradeNumber, TransactionDelegate>();

        public TradeCallbackHelper(ITradeSource dataSource)
        {
            m_dataSource = dataSource;
        }

        private static readonly ILogger s_log = LoggerManager.GetLogger<TradeCallbackHelper>();

        // universal version to implement callback mechanism in different data sources
        // (instead of message code be populated in field cmdResult, the message code should be
        // included into msgText, which is locale-specific.
        public void OperationMessageReceived(TradeNumber cmdId, string msgText, bool isError, bool isLastMsg, TradeNumber orderId, ICommentInfoWithPortfolio comment = null)
        {
            LoggerManager.Debug(s_log, "Cmd: {0}, \"{1}\", error={2}, last={3}, orderId={4}, comment={5}", cmdId, msgText, isError, isLastMsg, orderId, comment);
            var transactionInfo = new TransactionInfo
            {
                DataSource = m_dataSource,
                IsSuccess = !isError,
                Message = msgText,
                OrderId = orderId,
                TransactionId = cmdId,
                Comment = comment
            };
            OperationInfoReceived?.Invoke(transactionInfo);

            // Intermediate messages, and commands with no registered callback, stop here once the
            // event is raised; only the message flagged as last reaches the callback.
            if (!m_operationCallbacks.ContainsKey(cmdId) || !isLastMsg)
            {
                return;
            }

            // Invoking and then removing makes each callback one-shot, so a later message with the
            // same cmdId only raises the event.
            m_operationCallbacks[cmdId].Invoke(transactionInfo);
            m_operationCallbacks.Remove(cmdId);
        }

        public void RegisterCallback(long cmdId, TransactionDelegate callback)
        {
            if (callback == null)
            {
                return;
            }

            // Dictionary.Add throws if this id is already registered; a null callback is never
            // stored, so such a command only raises the event.
            m_operationCallbacks.Add((TradeNumber)cmdId, callback);
        }

        public int GenerateCommandId()
        {
            lock (m_tradeLocker)
            {
                return ++m_commandCounter;
            }
        }
    }
}
