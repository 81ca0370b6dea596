/*
 * Checks how the trading data source handles new orders. Limit, market and untyped orders go
 * straight to the broker, and fictitious ones stay local. Stop, stop-limit and take orders are
 * watched against the security's trade feed until a trade meets the condition; then a limit order
 * is placed, and the conditional order is retired once the broker accepts it. Other cases cover a
 * source with a parent, expiry, a broker answer that arrives during placement, cancelling a
 * forwarded stop, and calls made while disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BraneTro.Logging;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public partial class TradingJobTests
    {
        /// <summary>
        /// Returns null when no order has that id, so the waits below can test for an order before
        /// it exists.
        /// </summary>
        private static OrderInfo Find(Broker ds, TradeNumber id) => ds.Orders.FirstOrDefault(o => o.Id == id);

        [Fact]
        public void J49_NewOrder_routes_limit_to_broker_and_stop_through_condition_to_a_limit_order()
        {
            var ds = Connected();
            // No key: the source reports a refused licence state; its trading path has no licence gate.
            Assert.Equal(LicenseState.Undefined, ds.LicenseState);
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");
            var now = ds.ServerTime;

            var limitId = ds.NewOrder(sec, acc, OrderType.Limit, true, 100, null, 10, Comment(OrderType.Limit, 1), now.AddDays(1), OrderParameters.None);
            // A limit order goes to the broker at once, under the id NewOrder returned.
            Assert.Equal(limitId, ds.Placed.Single().Id);

            var stopId = ds.NewOrder(sec, acc, OrderType.Stop, true, 101, 0.5, 10, Comment(OrderType.Stop, 2), now.AddDays(1), OrderParameters.None);
            // The stop order is acknowledged only later, hence the wait, and it is not sent to the
            // broker: Placed still holds only the limit order.
            Eventually(() => Find(ds, stopId)?.Status == OrderStatus.Active, "the stop order to be acknowledged");
            Assert.Single(ds.Placed);

            // 100.5 is below the stop at 101 and 101.2 crosses it, so exactly one limit order
            // follows, at 101 plus the 0.5 offset, which is 101.5.
            ds.Feed(sec).Trades(now.AddMinutes(1), 100.5, 101.2);
            Eventually(() => ds.Placed.Count == 2, "the triggered limit order");
            var triggered = ds.Placed[1];
            Assert.Equal((OrderType.Limit, true, 101.5, 10.0), (triggered.OrderType, triggered.Info.IsBuy, triggered.Info.OrderPrice, triggered.Quantity));
            // Until the broker accepts that limit order the stop stays Forwarding; accepting it
            // under broker id 5001 retires the stop.
            Assert.Equal(OrderStatus.Forwarding, Find(ds, stopId).Status);

            ds.Accept(triggered, 5001);
            Eventually(() => Find(ds, stopId).Status == OrderStatus.TransSuccessfull, "the stop order to be retired");

            // A sell bracket with levels 95 and 105. Cancelling it reaches no broker and is
            // reported through the transaction callback, with the order id in the message.
            var relatedId = ds.NewRelatedOrder(sec, acc, false, 95, 105, 0.5, 10, Comment(OrderType.Take, 3), now.AddDays(1), OrderParameters.None);
            Eventually(() => Find(ds, relatedId)?.Status == OrderStatus.Active, "the bracket to be acknowledged");
            var messages = new List<string>();
            ds.AttachTradeEvents(null, null, info => { lock (messages) messages.Add(info.Message); });
            ds.CancelOrder(Find(ds, relatedId));
            Eventually(() => Find(ds, relatedId).Status == OrderStatus.Cancelled, "the bracket to be cancelled locally");
            Eventually(() => { lock (messages) return messages.Contains("Order " + relatedId + " cancelled"); }, "the cancel message naming the order");

            // Once the broker assigns id 5000, the limit order can be found by that id, and
            // cancelling it is the only request that reaches the broker's cancel list.
            var limit = ds.Accept(ds.Placed[0], 5000);
            Eventually(() => Find(ds, 5000) != null, "the limit order");
            ds.CancelOrder(Find(ds, 5000));
            Assert.Equal(5000, (long)ds.Cancelled.Single().Id);
        }

        [Theory]
        [InlineData(OrderType.Limit, true)]
        [InlineData(OrderType.None, true)]
        [InlineData(OrderType.Market, true)]
        [InlineData(OrderType.FictitiousLimit, false)]
        public void J49_NewOrder_sends_plain_types_to_the_broker_and_keeps_fictitious_ones_here(OrderType type, bool atBroker)
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");

            var id = ds.NewOrder(sec, acc, type, true, 100, null, 10, Comment(type), ds.ServerTime.AddDays(1), OrderParameters.None);

            // Broker types appear in Placed under the returned id with their type unchanged. A
            // fictitious limit never reaches the broker; it becomes Active here and is cancelled
            // here too.
            if (atBroker)
            {
                Assert.Equal((id, type), (ds.Placed.Single().Id, ds.Placed.Single().OrderType));
                return;
            }
            Assert.Empty(ds.Placed);
            Eventually(() => Find(ds, id)?.Status == OrderStatus.Active, "the fictitious order");
            ds.CancelOrder(Find(ds, id));
            Eventually(() => Find(ds, id).Status == OrderStatus.Cancelled, "the fictitious order to be cancelled here");
            Assert.Empty(ds.Cancelled);
        }

        [Fact]
        public void J49_Source_with_a_parent_takes_securities_and_trades_from_it_and_trades_itself()
        {
            var parent = Connected();
            var sec = parent.Security("SBER");
            // The child source hands back the parent's security object and the parent's trade
            // feed.
            var ds = Connected(parent);

            Assert.Same(sec, ds.GetSecurityById("SBER"));
            Assert.Same(parent.Feed(sec), ds.GetSecurityData(sec));
            // With an offset of 0, the placed limit price equals the stop, 101.
            ds.NewOrder(sec, ds.Account("A1"), OrderType.Stop, true, 101, 0, 3, Comment(OrderType.Stop), ds.ServerTime.AddDays(1), OrderParameters.None);
            Eventually(() => parent.Feed(sec).HasTradesSubscribers, "the order to be watched");
            parent.Feed(sec).Trades(ds.ServerTime.AddMinutes(1), 101);

            Assert.Equal(101, ds.Placed.Single().Info.OrderPrice);
            // The trade arrives on the parent's feed, but the limit order is placed by the child.
            Assert.Empty(parent.Placed);
        }

        /// <summary>
        /// Columns are type, side, stop level, take level, a price that does not trigger, one that
        /// does, and the expected limit price. That price is the crossed level moved 0.5 in the
        /// order's direction, not the trade price. For a buy take with levels 105 and 95, a trade
        /// at 106 gives 105.5 and one at 94 gives 95.5; for the sell, 94 gives 94.5 and 106 gives
        /// 104.5.
        /// </summary>
        [Theory]
        [InlineData(OrderType.Stop, true, 101, 0, 100.9, 101.0, 101.5)]
        [InlineData(OrderType.StopLimit, false, 99, 0, 99.1, 99.0, 98.5)]
        [InlineData(OrderType.Take, true, 105, 95, 100, 106, 105.5)]
        [InlineData(OrderType.Take, true, 105, 95, 100, 94, 95.5)]
        [InlineData(OrderType.Take, false, 95, 105, 100, 94, 94.5)]
        [InlineData(OrderType.Take, false, 95, 105, 100, 106, 104.5)]
        public void J49_Condition_fires_on_a_later_trade_that_meets_it(OrderType type, bool isBuy, double stop, double take, double miss, double hit, double limitPrice)
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");
            var now = ds.ServerTime;
            var feed = ds.Feed(sec);
            // Take orders are made as related orders carrying both levels; the other types take
            // the stop level as their price.
            if (type == OrderType.Take)
                ds.NewRelatedOrder(sec, acc, isBuy, stop, take, 0.5, 3, Comment(type), now.AddDays(1), OrderParameters.None);
            else
                ds.NewOrder(sec, acc, type, isBuy, stop, 0.5, 3, Comment(type), now.AddDays(1), OrderParameters.None);
            Eventually(() => feed.HasTradesSubscribers, "the order to be watched");

            // None of these three trades may place an order. The first is dated before the order,
            // the second does not meet the condition, and the third comes while trading is
            // disabled.
            feed.Trades(now.AddSeconds(-1), hit);
            feed.Trades(now.AddMinutes(1), miss);
            feed.FinInfo.IsTradingEnabled = false;
            feed.Trades(now.AddMinutes(2), hit);
            Assert.Empty(ds.Placed);

            feed.FinInfo.IsTradingEnabled = true;
            // Only a later trade that meets the condition, with trading enabled, places exactly
            // one limit order.
            feed.Trades(now.AddMinutes(3), hit);
            var placed = Assert.Single(ds.Placed);
            Assert.Equal((OrderType.Limit, isBuy, limitPrice, 3.0), (placed.OrderType, placed.Info.IsBuy, placed.Info.OrderPrice, placed.Quantity));
        }

        [Fact]
        public void J49_Order_past_its_end_date_expires_once_for_a_batch_of_trades()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var now = ds.ServerTime;
            // The order ends one minute after server time, and the batch below is dated two
            // minutes after.
            var id = ds.NewOrder(sec, ds.Account("A1"), OrderType.Stop, true, 101, 0, 3, Comment(OrderType.Stop), now.AddMinutes(1), OrderParameters.None);
            Eventually(() => ds.Feed(sec).HasTradesSubscribers, "the order to be watched");

            // The logger factory is swapped only around the trade batch and restored in finally,
            // so other tests keep the previous factory.
            var log = new HostLog(typeof(ConditionalHelper).FullName);
            var old = LoggerManager.Factory;
            LoggerManager.Factory = log;
            try
            {
                ds.Feed(sec).Trades(now.AddMinutes(2), 100, 102, 103);
            }
            finally
            {
                LoggerManager.Factory = old;
            }

            // Prices 102 and 103 would meet the stop, yet the order only expires. Nothing is
            // placed, the feed loses its subscriber, and a single expiry line is logged for the
            // whole batch of three trades.
            Eventually(() => Find(ds, id).Status == OrderStatus.Expired, "the order to expire");
            Assert.Empty(ds.Placed);
            Assert.False(ds.Feed(sec).HasTradesSubscribers);
            Assert.Single(log.Lines, line => line.EndsWith("is expired."));
        }

        [Fact]
        public void J49_Broker_answer_before_the_limit_id_is_written_still_retires_the_stop()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var now = ds.ServerTime;
            // Runs while the limit order is being placed: another thread accepts it as broker id
            // 6001 and the callback sleeps 20 ms, so the broker's answer can arrive before the
            // placing call has finished.
            ds.OnPlaced = trId =>
            {
                var placed = ds.Placed.Last();
                new Thread(() => ds.Accept(placed, 6001)).Start();
                Thread.Sleep(20);
            };
            var id = ds.NewOrder(sec, ds.Account("A1"), OrderType.Stop, true, 101, 0, 3, Comment(OrderType.Stop), now.AddDays(1), OrderParameters.None);
            Eventually(() => ds.Feed(sec).HasTradesSubscribers, "the order to be watched");

            ds.Feed(sec).Trades(now.AddMinutes(1), 101);

            // Despite the early answer, only one limit order is placed and the stop is still
            // retired.
            Assert.Single(ds.Placed);
            Eventually(() => Find(ds, id).Status == OrderStatus.TransSuccessfull, "the stop order to be retired");
        }

        [Fact]
        public void J49_CancelOrder_of_a_forwarded_stop_waits_for_its_limit_order_and_needs_a_connection()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var now = ds.ServerTime;
            var messages = new List<TransactionInfo>();
            ds.AttachTradeEvents(null, null, info => { lock (messages) messages.Add(info); });
            var id = ds.NewOrder(sec, ds.Account("A1"), OrderType.Stop, true, 101, 0, 3, Comment(OrderType.Stop), now.AddDays(1), OrderParameters.None);
            Eventually(() => ds.Feed(sec).HasTradesSubscribers, "the order to be watched");
            ds.Feed(sec).Trades(now.AddMinutes(1), 101);

            // A stop already forwarded to a limit order is not cancelled. It stays Forwarding, an
            // unsuccessful transaction message names it, and nothing reaches the broker.
            ds.CancelOrder(Find(ds, id));

            Assert.Equal(OrderStatus.Forwarding, Find(ds, id).Status);
            lock (messages)
                Assert.Contains(messages, m => m.OrderId == id && !m.IsSuccess);
            Assert.Empty(ds.Cancelled);

            // Once disconnected, both cancelling and placing an order throw DataSourceException.
            ds.Disconnect();
            Assert.Throws<DataSourceException>(() => ds.CancelOrder(Find(ds, id)));
            Assert.Throws<DataSourceException>(() => ds.NewOrder(sec, ds.Account("A1"), OrderType.Limit, true, 100, null, 1, Comment(OrderType.Limit), now, OrderParameters.None));
        }
    }
}
