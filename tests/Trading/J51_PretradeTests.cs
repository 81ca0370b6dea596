/*
 * Checks that orders sent through the Broker source's NewOrder are checked against the pretrade
 * rules of the plug-in published in the test's plug-in manager, and that positions built from
 * balances and trades feed the loss rule. Rules builds one executing account holding one ticker,
 * lets the test switch on the rules it needs, and publishes the plug-in. Position raises a balance
 * row, Order sends a signed quantity, and Refusal expects the refusal exception and returns the
 * one message the notificator got for it. A refused order never reaches Placed, so most tests end
 * by counting Placed. The last test drives PositionHelper directly with no source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.DataCommon;
using BraneTro.DataCommon.Pretrade;
using BraneTro.DataSource;
using BraneTro.DataSource.Pretrade;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public partial class TradingJobTests
    {
        /// <summary>
        /// The host's pretrade plug-in with one executing account of the source holding one ticker.
        /// </summary>
        private Pretrade Rules(Broker ds, string accountId, IDataSourceSecurity sec, Action<PretradeAccount, PretradeTicker> configure)
        {
            // The ticker refers to the security by the source's name and the security id, not by
            // the security object.
            var ticker = new PretradeTicker { Name = sec.Name, SecurityData = new BaseData { DataSourceName = ds.Name, SecurityId = sec.Id } };
            // The account Name is given the same id the tests later pass to ds.Account, and the
            // ticker is its only item.
            var account = new PretradeAccount { Name = accountId, ProviderName = ds.Name, IsExecute = true, Items = { ticker } };
            // configure runs before the plug-in is published, so the very first order is already
            // checked with the chosen limits.
            configure(account, ticker);
            var pretrade = new Pretrade();
            pretrade.Accounts.Add(account);
            // Publishing here is what lets the source find the rules, because Plugins.GetPlugin
            // returns this object for any type it implements.
            m_plugins.Pretrade = pretrade;
            return pretrade;
        }

        /// <summary>
        /// Raises the row through the source's balance event and returns it, so tests can watch
        /// fields such as PlCalc and BalancePrice that are filled in later on other threads.
        /// </summary>
        private static BalanceInfo Position(Broker ds, Account acc, IDataSourceSecurity sec, double incomeRest, double realRest)
        {
            var balance = new BalanceInfo { Account = acc, Security = sec, TradePlace = sec.TradePlace, IncomeRest = incomeRest, RealRest = realRest };
            ds.RaiseBalanceEvent(balance, false);
            return balance;
        }

        /// <summary>
        /// The sign of signedQty picks the side and its absolute value is the quantity: -30 sells
        /// 30, and 0 also sells. The comment carries the signal text ("s" by default) under
        /// portfolio 1, and the order expires one day after server time.
        /// </summary>
        private static TradeNumber Order(Broker ds, IDataSourceSecurity sec, Account acc, double signedQty, double price = 100, OrderType type = OrderType.Limit, string signal = null) =>
            ds.NewOrder(sec, acc, type, signedQty > 0, price, null, Math.Abs(signedQty),
                new CommentInfoWithPortfolioId(new CommentInfo(signal ?? "s"), 1, type), ds.ServerTime.AddDays(1), OrderParameters.None);

        /// <summary>
        /// A refusal must do two things: throw PretradeException with the fixed text
        /// "PretradeOrderError", and post exactly one message to the notificator. That message is
        /// returned.
        /// </summary>
        private string Refusal(Action order)
        {
            // The count is taken before the order, so only messages posted by this order are
            // looked at. Single fails if the refusal posted none, or more than one.
            var count = m_notes.Messages.Count;
            var error = Assert.Throws<PretradeException>(order);
            Assert.Equal("PretradeOrderError", error.Message);
            return m_notes.Messages.Skip(count).Single();
        }

        [Fact]
        public void J51_NewOrder_is_checked_by_the_pretrade_plugin_of_its_account()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            // Limit of 10 contracts per order: 10 passes, and 11 is refused with the limit
            // followed by the quantity asked.
            var pretrade = Rules(ds, "A1", sec, (a, t) => t.OrderRestrictionAbsoluteVolumeOfContracts = new ToggleValue<double>(10));
            var acc = ds.Account("A1");

            Order(ds, sec, acc, 10);
            Assert.Equal("A1: OrderRestrictionAbsoluteVolumeOfContracts.Details 10 11", Refusal(() => Order(ds, sec, acc, 11)));
            // A "$Close$" signal alone does not get past the limit.
            Refusal(() => Order(ds, sec, acc, 11, signal: "$Close$"));
            Assert.Single(ds.Placed);

            // The flag is changed on the already published account with no Changed call, and the
            // next close-signal order of 11 is placed.
            pretrade.Accounts[0].EnableClosePositionOrders = true;
            Order(ds, sec, acc, 11, signal: "$Close$");
            Assert.Equal(2, ds.Placed.Count);
        }

        [Theory]
        [InlineData("sell", 1, 100, OrderType.Limit, -1, 100, "EnabledOrderSell")]
        [InlineData("sell@account", 1, 100, OrderType.Limit, -1, 100, "EnabledOrderSell")]
        [InlineData("fall", 1, 100, OrderType.Stop, 1, 100, "IsEnabledOrderCondFall")]
        [InlineData("growth", 1, 100, OrderType.Take, 1, 100, "IsEnabledOrderCondGrowth")]
        [InlineData("market", 1, 100, OrderType.Market, 1, 100, "IsEnabledOrderByMarket")]
        [InlineData("count", 1, 100, OrderType.Limit, 1, 100, "OrderMaxAmountPerInterval.Details 1 1")]
        [InlineData("interval-volume", 10, 100, OrderType.Limit, 6, 100, "OrderRestrictionMaxVolumePerInterval.Details 15 16")]
        [InlineData("abs-price", 1, 100.05, OrderType.Limit, 1, 100.06, "AbsolutePriceDeviation 100")]
        [InlineData("rel-price", 1, 98, OrderType.Limit, 1, 97.99, "RelativePriceDeviation 100 ")]
        [InlineData("long", 20, 100, OrderType.Limit, 30, 100, "PositionMaxIntradayInMomentLong.Details 5 6")]
        [InlineData("short", -20, 100, OrderType.Limit, -30, 100, "PositionMaxIntradayInMomentShort.Details 5 6")]
        [InlineData("accumulate", 10, 100, OrderType.Limit, 40, 100, "PositionMaxIntradayAccumulateLong.Details 5 6")]
        [InlineData("summary-buy", 20, 100, OrderType.Limit, 40, 100, "SummaryVolumeBuy.Details 5 6")]
        [InlineData("summary", -20, 100, OrderType.Limit, 40, 100, "SummaryVolume.Details 5 6")]
        [InlineData("net", 20, 100, OrderType.Limit, 30, 100, "NetVolume.Details 4 5")]
        [InlineData("money-long", 20, 100, OrderType.Limit, 30, 100, "PositionVolumeLong.Details 75000 90000")]
        [InlineData("money-short", -20, 100, OrderType.Limit, -30, 100, "PositionVolumeShort.Details 5000 6000")]
        [InlineData("no-filter", 1, 100, OrderType.Limit, 1, 100, "NoFilterForSecurity OTHER")]
        public void J51_Each_enabled_rule_passes_an_order_that_keeps_it_and_refuses_one_that_breaks_it(string rule, double okQty, double okPrice, OrderType badType, double badQty, double badPrice, string message)
        {
            // LotSize 10 matters to the position rules. The quote's BuyDeposit 1500 and LastPrice
            // 100 are the figures the price and money rules read.
            var ds = Connected();
            var sec = ds.Security("SBER", lotSize: 10);
            // OTHER gets no ticker in the plug-in and is used only by the "no-filter" row.
            var other = ds.Security("OTHER");
            ds.Feed(sec).Quote(f => { f.BuyDeposit = 1500; f.LastPrice = 100; });
            Rules(ds, "A1", sec, (a, t) =>
            {
                // Each row switches on exactly one rule. "sell@account" sets it on the account
                // instead of the ticker, and the order-type rows also need IsEnabledOrderFilters.
                // "no-filter" matches no case, so nothing is limited.
                switch (rule)
                {
                    case "sell": t.IsEnabledOrderSell = false; break;
                    case "sell@account": a.IsEnabledOrderSell = false; break;
                    case "fall": t.IsEnabledOrderFilters = true; t.IsEnabledOrderCondFall = false; break;
                    case "growth": t.IsEnabledOrderFilters = true; t.IsEnabledOrderCondGrowth = false; break;
                    case "market": t.IsEnabledOrderFilters = true; t.IsEnabledOrderByMarket = false; break;
                    case "count": t.OrderMaxAmountPerInterval = new ToggleValue<double, double>(60, 1); break;
                    case "interval-volume": t.OrderRestrictionMaxVolumePerInterval = new ToggleValue<double, double>(60, 15); break;
                    case "abs-price": t.AbsolutePriceValue = new ToggleValue<double, double>(100, 5); break;
                    case "rel-price": t.RelativePriceValue = new ToggleValue<double, double>(100, 2); break;
                    case "long": t.PositionMaxIntradayInMomentLong = new ToggleValue<double>(5); break;
                    case "short": t.PositionMaxIntradayInMomentShort = new ToggleValue<double>(5); break;
                    case "accumulate": t.PositionMaxIntradayAccumulateLong = new ToggleValue<double>(5); break;
                    case "summary-buy": t.SummaryVolumeBuy = new ToggleValue<double>(5); break;
                    case "summary": t.SummaryVolume = new ToggleValue<double>(5); break;
                    case "net": t.NetVolume = new ToggleValue<double>(4); break;
                    case "money-long": t.PositionVolumeLong = new ToggleValue<double>(75000); break;
                    case "money-short": t.PositionVolumeShort = new ToggleValue<double>(5000); break;
                }
            });
            var acc = ds.Account("A1");
            var seen = new List<OrderInfo>();
            // The handler runs on the source's threads, so the list is locked on both sides.
            ds.AttachTradeEvents((s, orders) => { lock (seen) seen.AddRange(orders); }, null, null);
            // 3 lots held (LotSize 10), 1 lot of them since the session's start.
            Position(ds, acc, sec, rule == "accumulate" ? 10 : 0, rule == "short" || rule == "money-short" ? -30 : 30);

            // The first order must pass. Once it is placed, the broker accepts it as 9001 and the
            // test waits until an order event carries that id, so the second order is checked only
            // after the first is visible as an active order.
            var ok = Order(ds, sec, acc, okQty, okPrice);
            if (ds.Placed.Count == 1)
            {
                ds.Accept(ds.Placed[0], 9001);
                Eventually(() => { lock (seen) return seen.Any(o => o.Id == 9001); }, "the watcher to see the order");
            }

            // With OTHER the order hits a security the account has no ticker for, and the message
            // names that security. For "interval-volume" the 10 already sent plus 6 makes 16
            // against the limit of 15, giving "15 16".
            var refusal = Refusal(() => Order(ds, rule == "no-filter" ? other : sec, acc, badQty, badPrice, badType));
            // The message is "account: rule text", so the rule part follows ": " and the account
            // id comes first.
            Assert.Contains(": " + message, refusal);
            Assert.StartsWith("A1", refusal);
            // The refused order never reached NewLimitOrder.
            Assert.Single(ds.Placed);
        }

        [Theory]
        [InlineData("date", true)]
        [InlineData("day", true)]
        [InlineData("workdays-or-weekend", true)]
        [InlineData("other-day", false)]
        [InlineData("inactive", false)]
        public void J51_Orders_are_refused_inside_an_active_time_window_of_their_day(string window, bool refused)
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var today = ds.ServerTime;
            // Maps today's DayOfWeek to the IntervalType member with the same name. Enum.Parse
            // throws if no such member exists.
            var day = (IntervalType)Enum.Parse(typeof(IntervalType), today.DayOfWeek.ToString());
            // The window spans the whole day, 0 to 24 hours, so the time of the run does not
            // matter; only the day type and IsActive decide.
            var interval = new PretradeTimeInterval { IsActive = window != "inactive", BeginTime = TimeSpan.Zero, EndTime = TimeSpan.FromDays(1), IntervalType = day };
            if (window == "date")
                (interval.IntervalType, interval.SpecificDate) = (IntervalType.SpecificDate, today.Date);
            if (window == "workdays-or-weekend")
                interval.IntervalType = today.DayOfWeek == DayOfWeek.Saturday || today.DayOfWeek == DayOfWeek.Sunday ? IntervalType.Weekend : IntervalType.WorkDays;
            if (window == "other-day")
                interval.IntervalType = (IntervalType)Enum.Parse(typeof(IntervalType), today.AddDays(1).DayOfWeek.ToString());
            Rules(ds, "A1", sec, (a, t) => t.TimeIntervals.Add(interval));
            var acc = ds.Account("A1");

            if (refused)
                Assert.Equal("A1: TimeIntervals", Refusal(() => Order(ds, sec, acc, 1)));
            else
                Order(ds, sec, acc, 1);
            Assert.Equal(refused ? 0 : 1, ds.Placed.Count);
        }

        [Fact]
        public void J51_Without_a_plugin_manager_orders_pass_unchecked()
        {
            // Replaces the container the constructor set with an empty one, so no plug-in manager
            // can be resolved.
            Locator.SetLocatorProvider(() => new BraneTro.Utils.ioc.ObjectContainer());
            var ds = Connected();

            var id = ds.NewOrder(ds.Security("SBER"), ds.Account("A1"), OrderType.Limit, true, 100, null, 10, Comment(OrderType.Limit), ds.ServerTime.AddDays(1), OrderParameters.None);

            Assert.Equal(id, ds.Placed.Single().Id);
        }

        [Fact]
        public void J51_Watcher_cancels_active_orders_older_than_their_validity()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            // Orders may live 30 seconds.
            Rules(ds, "A1", sec, (a, t) => t.OrderValidity = new ToggleValue<double>(30));
            var acc = ds.Account("A1");
            Order(ds, sec, acc, 1);
            Order(ds, sec, acc, 1);

            // 7001 is dated 45 seconds ago, past its validity, while 7002 is fresh.
            ds.Accept(ds.Placed[0], 7001, ds.ServerTime.AddSeconds(-45));
            ds.Accept(ds.Placed[1], 7002);

            // CancelOrderAtBroker only records the order and never ends it, so 7001 stays active
            // and is cancelled again on each round. Two entries mean two rounds, and all of them
            // must be 7001, since 7002 is still within its 30 seconds.
            Eventually(() => { lock (ds.Cancelled) return ds.Cancelled.Count >= 2; }, "two rounds of the validity timer");
            lock (ds.Cancelled)
                Assert.All(ds.Cancelled, o => Assert.Equal(7001, (long)o.Id));
        }

        [Fact]
        public void J51_Plugin_found_after_the_accounts_were_added_still_checks_them()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");
            // With no plug-in published the sell is placed.
            Order(ds, sec, acc, -1);

            // The plug-in appears only after A1 was added, yet the next sell is still checked.
            Rules(ds, "A1", sec, (a, t) => t.IsEnabledOrderSell = false);

            Assert.Equal("A1: EnabledOrderSell", Refusal(() => Order(ds, sec, acc, -1)));
        }

        [Fact]
        public void J51_Positions_from_balance_and_trades_give_the_profit_the_loss_rule_checks()
        {
            var ds = Connected();
            var sec = ds.Security("SBER", lotSize: 10);
            // The account refuses new orders once its loss exceeds 1000.
            Rules(ds, "A1", sec, (a, t) => a.AbsoluteLossForDenyOrders = new ToggleValue<double>(1000));
            var acc = ds.Account("A1");
            var balance = Position(ds, acc, sec, 100, 100);
            var feed = ds.Feed(sec);

            // The position is built on another thread, so the quote is sent again until PlCalc
            // exists. Holding 100 with open 50 and last 55 gives (55 - 50) * 100 = 500.
            Eventually(() => { feed.Quote(f => { f.OpenPrice = 50; f.LastPrice = 55; }); return balance.PlCalc != null; }, "the position");
            Assert.Equal((50.0, 500.0), (balance.BalancePrice, balance.PlCalc));

            feed.Quote(f => f.LastPrice = 40);
            // At 40 the loss is (40 - 50) * 100 = -1000, which equals the limit, so this order
            // passes. At 39 the loss becomes -1100 and the next order is refused with "1000 1100".
            Order(ds, sec, acc, 1);
            ds.Accept(ds.Placed[0], 8001);
            feed.Quote(f => f.LastPrice = 39);
            Assert.Equal("A1: AbsoluteLossForDenyOrders.Header 1000 1100", Refusal(() => Order(ds, sec, acc, 1)));

            // Buys 50 at 40, which makes 150 held at (100 * 50 + 50 * 40) / 150 = 140 / 3. At 46
            // the result is 150 * 46 - 7000 = -100.
            ds.Trade(acc, sec, 1, true, 50, 40, ds.ServerTime);
            // Quotes and trades come on different threads: wait for a quote after the trade.
            Eventually(() =>
            {
                feed.Quote(f => f.LastPrice = 46);
                return Math.Abs(balance.PlCalc.Value + 100) < 1e-6 && Math.Abs(balance.BalancePrice.Value - 140 / 3.0) < 1e-6;
            }, "the trade to count");
            // The currency row for the security shows the same -100.
            Assert.Equal(-100, ds.GetBalanceCurrency(acc.Id, sec).PlCalc.Value, 6);
        }

        [Fact]
        public void J51_Rebuild_keeps_the_trades_after_one_without_prices_and_publishes_without_an_open_price()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var late = ds.Security("LATE");
            Rules(ds, "A1", sec, (a, t) => { });
            // The Account object is built directly and not added yet, so both trades are owned
            // before ds.Account("A1") registers the account.
            var owner = new Account(ds, "A1", "A1");
            var trades = new List<TradeWithOwner>();
            ds.AttachTradeEvents(null, (s, t) => { lock (trades) trades.AddRange(t); }, null);
            var now = ds.ServerTime;
            // LATE has no quotes yet when its trade comes.
            ds.Trade(owner, late, 1, true, 1, 10, now);
            // 10 SBER bought at 60. At the later price of 50 this gives (50 - 60) * 10 = -100.
            ds.Trade(owner, sec, 2, true, 10, 60, now.AddMilliseconds(1));
            Eventually(() => { lock (trades) return trades.Count == 2; }, "the trades");

            // The watcher gets both trades in one batch and rebuilds at once: LATE has no prices yet.
            var acc = ds.Account("A1");
            var balance = Position(ds, acc, sec, 0, 10);
            // A subscriber on LATE's fin info shows the rebuild reached the trade without prices
            // and asked for them.
            Eventually(() => ds.Feed(late).HasFinInfoSubscribers, "the rebuild to reach the trade without prices");
            // Both feeds are quoted again until the SBER row shows the result of the trade that
            // came after LATE's.
            Eventually(() =>
            {
                ds.Feed(late).Quote(f => f.LastPrice = 10);
                ds.Feed(sec).Quote(f => f.LastPrice = 50);
                return balance.PlCalc == -100 && balance.BalancePrice == 60;
            }, "the profit of the second trade");

            Assert.Equal(-100, ds.GetBalanceCurrency(acc.Id, sec).PlCalc);
        }

        [Theory]
        [InlineData(new double[] { 2, 100, 3, 110 }, 5, 106, 0)]
        [InlineData(new double[] { 5, 100, -8, 110 }, -3, 110, 50)]
        [InlineData(new double[] { 5, 100, -5, 90 }, 0, 0, -50)]
        [InlineData(new double[] { -4, 50, 1, 40 }, -3, 50, 10)]
        public void J51_PositionHelper_averages_increases_and_realizes_reductions_and_flips(double[] trades, double current, double balancePrice, double profit)
        {
            var sec = new Security { Id = "S", Tick = 0.5 };
            var ph = new PositionHelper(null, new FinInfo { Security = sec });
            for (var i = 0; i < trades.Length; i += 2)
                ph.ProcessTrade(new DateTime(2024, 3, 1, 10, 0, i), trades[i + 1], trades[i], 0.1);

            Assert.Equal((current, balancePrice, profit), (ph.Current, ph.BalancePrice, ph.Profit));
            Assert.Equal((0.2, 0.2), (Math.Round(ph.Commission, 10), Math.Round(ph.DailyCommission, 10)));
            Assert.Equal(Math.Abs(trades[0]) + Math.Abs(trades[2]), ph.Turnover);
            // At LastPrice equal to BalancePrice only the realized part counts, scaled by 20,
            // which is StepPrice 10 over Tick 0.5. In the second row that gives 50 * 20 = 1000.
            Assert.Equal(profit * 20, ph.GetCurrentProfit(new FinInfo { Security = sec, LastPrice = balancePrice, StepPrice = 10 }), 6);
        }
    }
}
