/*
 * Checks how BalanceInfoHelper values a position: it reads prices from its security's feed, and
 * UpdateBalance computes the assessed price, the balance and the derived volumes, then raises the
 * row through the source's account events. The price taken depends on the sign of RealRest and on
 * which quotes exist, and a deposit can stand in for the price. A stub security data with no fin
 * info shows the case where no price is available.
 */
using System;
using System.Collections.Generic;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public partial class TradingJobTests
    {
        [Fact]
        public void J52_BalanceInfoHelper_values_a_position_from_quotes_and_raises_it_through_the_source()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");
            var raised = new List<BalanceInfo>();
            ds.AttachAccountEvents(null, (s, balance, remove) => { lock (raised) raised.Add(balance); });
            var feed = ds.Feed(sec);
            feed.Quote(f => { f.Bid = 99; f.Ask = 101; f.LastPrice = 100; });

            // The row is given its rests and counts directly; the source is passed so the row can
            // be raised through it.
            var row = new BalanceInfoHelper(acc, sec, ds) { RealRest = 5, BalancePrice = 90, Bought = 7, Sold = 2, InBids = 3, InOffers = 1 };
            // Building the row raises nothing; only UpdateBalance does.
            Assert.Empty(raised);
            feed.Quote(f => f.Bid = 99.5);
            row.UpdateBalance();

            // A long rest of 5 is valued at the bid of 99.5, so the profit is (99.5 - 90) * 5 =
            // 47.5.
            Assert.Equal((99.5, 47.5), (row.AssessedPrice, row.ProfitVolume));
            // Turnover 9 is 7 bought plus 2 sold, PlanRest 7 is 5 + 3 in bids - 1 in offers, and
            // Balance 497.5 is 99.5 * 5.
            Assert.Equal((9.0, 7.0, 497.5), (row.Turnover, row.PlanRest, row.Balance));
            Assert.Same(row, ds.GetBalance(acc.Id, sec));
            // Besides the security row, the account's RUB money row is raised as well.
            Assert.Equal(new[] { "SBER", "RUB" }, raised.ConvertAll(b => b.SecurityId));
        }

        [Theory]
        [InlineData(5, 99.0, 101.0, 100.0, null, null, null, false, 99, 495)]
        [InlineData(5, null, 101.0, 100.0, null, null, null, false, 100, 500)]
        [InlineData(-5, 99.0, 101.0, 100.0, null, null, null, false, 101, -505)]
        [InlineData(-5, 99.0, null, null, 98.0, null, null, false, 98, -490)]
        [InlineData(0, 99.0, 101.0, null, 98.0, null, null, false, 98, 0)]
        [InlineData(5, 99.0, 101.0, 100.0, null, 1500.0, null, false, 99, 7500)]
        [InlineData(5, 99.0, 101.0, 100.0, null, 0.0, 40.0, false, 99, 200)]
        [InlineData(-4, 99.0, 101.0, 100.0, null, 1500.0, 50.0, false, 101, 200)]
        [InlineData(5, 0.8, 1.0, 0.5, null, null, null, true, 1.25, 6.25)]
        public void J52_Assessed_price_follows_the_sign_of_the_rest_and_a_deposit_values_it(
            double realRest, double? bid, double? ask, double? last, double? close, double? buyDeposit, double? sellDeposit, bool inverted, double assessed, double value)
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");
            var raised = new List<BalanceInfo>();
            ds.AttachAccountEvents(null, (s, balance, remove) => { lock (raised) raised.Add(balance); });
            var feed = ds.Feed(sec);
            var row = new BalanceInfoHelper(acc, sec, feed, ds, inverted) { RealRest = realRest };

            feed.Quote(f => (f.Bid, f.Ask, f.LastPrice, f.ClosePrice, f.BuyDeposit, f.SellDeposit) = (bid, ask, last, close, buyDeposit, sellDeposit));
            row.UpdateBalance();

            Assert.Equal(assessed, row.AssessedPrice.Value, 10);
            Assert.Equal(value, row.Balance.Value, 10);
            // Only a row with a nonzero RealRest is raised.
            Assert.Equal(realRest != 0, raised.Contains(row));
        }

        [Fact]
        public void J52_Without_fin_info_or_prices_the_price_is_0_and_IsDisposed_tells_disposal()
        {
            var ds = Connected();
            var sec = ds.Security("SBER");
            var acc = ds.Account("A1");
            var bare = new BalanceInfoHelper(acc, sec, new NoFinInfo(sec), ds) { RealRest = 5 };
            var feed = ds.Feed(sec);
            var inverted = new BalanceInfoHelper(acc, sec, feed, ds, true) { RealRest = 5 };
            feed.Quote(f => f.Bid = null);
            inverted.UpdateBalance();

            // With no fin info, or no bid for the inverted long, the price is 0, and the inverted
            // row has no Balance.
            Assert.Equal(0.0, bare.AssessedPrice);
            Assert.Equal(0.0, inverted.AssessedPrice);
            Assert.Null(inverted.Balance);
            // A bid of 2 now gives 1 / 2 = 0.5 without another UpdateBalance call.
            feed.Quote(f => (f.Bid, f.SellDeposit) = (2, 40));
            Assert.Equal(0.5, inverted.AssessedPrice);
            Assert.False(inverted.IsDisposed());
            bare.Dispose();
            Assert.True(bare.IsDisposed());
        }

        /// <summary>
        /// Security data with no fin info, no source, no bars and no trades; Attach and Detach do
        /// nothing.
        /// </summary>
        private sealed class NoFinInfo : ISecurityData
        {
            public NoFinInfo(IDataSourceSecurity sec) => Security = sec;
            public IDataSourceSecurity Security { get; }
            public FinInfo FinInfo => null;
            public IDataSource DataSource => null;
            public void Attach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo = null, NetQueueDelegate queueInfo = null) { }
            public void Detach(NewFinInfoDelegate finInfo, BlockTradeDelegate tradeInfo = null, NetQueueDelegate queueInfo = null) { }
            public List<IDataBar> GetBars(List<IDataBar> oldBars, DateTime startTime, DateTime endTime, Interval preferedInterval, int maxBarsCount, NetBarsDelegate asyncLoadHandler) => null;
            public IEnumerable<ITrade> GetTrades(DateTime startTime, DateTime endTime, int maxTradesCount) => null;
            public void ClearTempData(Interval interval, DateTime dateReload) { }
        }
    }
}
