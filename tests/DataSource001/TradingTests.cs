/*
 * Exercises the trading model types: securities and their price arithmetic, instrument kinds,
 * orders and their status flags, and accounts and balances. It also covers limit checks, market
 * data rows, and comment strings carrying a portfolio order id, trade name, signal and slippage.
 * Accounts only need a trade source that answers with its name; every other member of that source
 * throws NotSupportedException. A helper collects PropertyChanged names so tests can assert which
 * notifications fire and in what order. The only shared fixtures are the fixed time T0 and these
 * helpers; each test builds its own objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class TradingTests
    {
        /// <summary>
        /// Fixed base time for order dates and market data rows.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 4, 10, 0, 0);

        /// <summary>A trade source known by name only; accounts need nothing more.</summary>
        private sealed class NamedTradeSource : ITradeSource
        {
            public NamedTradeSource(string name) { Name = name; }
            public string Name { get; }
            /// <summary>
            /// Any path that reached beyond the name would throw, so these tests show accounts use
            /// only the name.
            /// </summary>
            public DateTime ServerTime => throw new NotSupportedException();
            public bool IsServerTimeWasAproximated => throw new NotSupportedException();
            public bool IsConnected => throw new NotSupportedException();
            public void AttachTradeEvents(BlockDelegate<OrderInfo> o, BlockDelegate<TradeWithOwner> t, TransactionDelegate x) => throw new NotSupportedException();
            public void DetachTradeEvents(BlockDelegate<OrderInfo> o, BlockDelegate<TradeWithOwner> t, TransactionDelegate x) => throw new NotSupportedException();
            public TradeNumber NewOrder(IDataSourceSecurity s, Account a, OrderType t, bool b, double? p, double? sl, double q, ICommentInfoWithPortfolio c, DateTime e, OrderParameters op) => throw new NotSupportedException();
            public ISecurityData GetSecurityData(IDataSourceSecurity security) => throw new NotSupportedException();
        }

        /// <summary>
        /// Subscribes before the test changes anything and returns the live list, so names raised
        /// later show up in it in order.
        /// </summary>
        private static List<string> Changes(INotifyPropertyChanged source)
        {
            var names = new List<string>();
            source.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        /// <summary>
        /// The lot size is always 10; tick and decimals vary per test.
        /// </summary>
        private static Security Sec(double tick, int decimals, string id = "SBER") =>
            new Security { Id = id, Name = id, Tick = tick, Decimals = decimals, LotSize = 10 };

        [Fact]
        public void J27_Security_rounds_prices_and_computes_profit()
        {
            var sec = Sec(0.05, 2);
            // With tick 0.05, 10.12 is 202.4 ticks, which rounds to 202 ticks, or 10.10.
            Assert.Equal(10.1, sec.RoundPrice(10.12));
            // The expected 100 equals a move of 5 times 2 times the lot size of 10.
            Assert.Equal(100, sec.CalculatePnL(100, 105, 2));
            // 61.7 divided by the 0.05 tick is 1234 ticks.
            Assert.Equal(1234, sec.MakePriceId(61.7));
            Assert.Equal(2, sec.DecimalsFromTick(0.01));
            // The trade place comes from the third colon-separated part of the stub id. An id
            // without that part gives "unknown", as shown below.
            Assert.Equal("PLACE", Security.MakeSecurityStub("X:SEC:PLACE", "ds").TradePlaceId());
            Assert.Equal("LastPrice:100; Tick:0.5; Decimals:1", new TickSizeInfo { Price = 100, Tick = 0.5, Decimals = 1 }.ToString());
        }

        [Theory]
        [InlineData(10, 27, 20)]
        [InlineData(10, -27, -20)]
        [InlineData(0.1, 0.26, 0.3)]
        [InlineData(0, 0.26, 0.26)]
        public void J27_RoundLots_truncates_whole_steps_and_rounds_fractional_ones(double lotTick, double shares, double expected)
        {
            Assert.Equal(expected, new Security { LotTick = lotTick }.RoundLots(shares), 10);
        }

        [Theory]
        [InlineData(0.01, 2, 12.34, 1234)]
        [InlineData(0, 2, 12.34, 12340)]
        [InlineData(0, 0, 12.34, 12)]
        [InlineData(1, 0, 5000000000.0, 500000000)]
        public void J27_MakePriceId_counts_ticks_or_scales_by_decimals(double tick, int decimals, double price, int expected)
        {
            Assert.Equal(expected, Sec(tick, decimals).MakePriceId(price));
        }

        [Fact]
        public void J27_securities_match_on_id_place_and_source_and_options_on_their_base()
        {
            // Stubs from the same id and source are equal and hash alike, while a different source
            // makes them unequal.
            var a = Security.MakeSecurityStub("X:SEC:P1", "ds");
            Assert.Equal(a, Security.MakeSecurityStub("X:SEC:P1", "ds"));
            Assert.Equal(a.GetHashCode(), Security.MakeSecurityStub("X:SEC:P1", "ds").GetHashCode());
            Assert.NotEqual(a, Security.MakeSecurityStub("X:SEC:P1", "other"));
            Assert.Equal("unknown", Security.MakeSecurityStub("X:", "ds").TradePlaceId());

            // An option whose base is a counts as equal to a in both directions.
            var option = new Security { Id = "opt", ActiveType = ActiveType.OptionCall, BaseSecurity = a };
            Assert.True(option.IsEqual(a) && a.IsEqual(option));
            Assert.False(a.IsEqual(null));
            // Even on a null security, PriceId returns the truncated price: 12.9 gives 12.
            Assert.Equal(12, ((IDataSourceSecurity)null).PriceId(12.9));
        }

        [Theory]
        [InlineData(ActiveType.OptionPut, true, false, false)]
        [InlineData(ActiveType.FuturesDelivery, false, true, false)]
        [InlineData(ActiveType.ADR | ActiveType.Futures, false, true, true)]
        [InlineData(ActiveType.Currency, false, false, false)]
        public void J27_ActiveTypeHelper_sorts_kinds_into_groups(ActiveType type, bool option, bool future, bool share)
        {
            Assert.Equal((option, future, share), (ActiveTypeHelper.IsOption(type), ActiveTypeHelper.IsFuture(type), type.IsShare()));
            Assert.True(ActiveTypeHelper.All().HasFlag(type));
        }

        [Fact]
        public void J28_OrderInfo_status_raises_flags_and_clones_its_info()
        {
            // The 0.01 tick turns the 12.34 order price into PriceId 1234.
            var order = new OrderInfo(new ExtendedOrderInfo { IsBuy = true, OrderPrice = 12.34 }) { Id = 5, Security = Sec(0.01, 2) };
            var changes = Changes(order);

            // Each status change raises Status and IsActive, and entering Executed also raises
            // IsExecuted, giving five names.
            order.Status = OrderStatus.Active;
            order.Status = OrderStatus.Executed;
            Assert.Equal(new[] { "Status", "IsActive", "Status", "IsActive", "IsExecuted" }, changes);
            Assert.True(order.IsExecuted && !order.IsActive);
            Assert.Equal(1234, order.PriceId);

            // Clone copies Info, so editing the clone's price leaves the original at 12.34.
            // Equality still holds, so == does not compare the info's price.
            var clone = (OrderInfo)order.Clone();
            clone.Info.OrderPrice = 1;
            Assert.Equal((12.34, true), (order.Info.OrderPrice, clone == order));
        }

        [Theory]
        [InlineData(OrderStatus.Active, true, true)]
        [InlineData(OrderStatus.PartiallyExecuted, true, true)]
        [InlineData(OrderStatus.Wait, true, true)]
        [InlineData(OrderStatus.Executed, false, true)]
        [InlineData(OrderStatus.Pending, false, true)]
        [InlineData(OrderStatus.Rejected, false, false)]
        [InlineData(OrderStatus.Expired, false, false)]
        public void J28_status_flags(OrderStatus status, bool active, bool notInactive)
        {
            var order = new OrderInfo(new ExtendedOrderInfo()) { Status = status };
            Assert.Equal((active, notInactive, status == OrderStatus.Executed), (order.IsActive, order.IsNotInactive, order.IsExecuted));
            var changes = Changes(order);
            // Writing the status it already has raises no notification.
            order.Status = status;
            Assert.Empty(changes);
        }

        [Theory]
        [InlineData(OrderType.Limit, 0, 5.0, 0)]
        [InlineData(OrderType.None, 0, 5.0, 0)]
        [InlineData(OrderType.Stop, 0, 5.0, 500)]
        [InlineData(OrderType.Market, 0, null, 0)]
        [InlineData(OrderType.Stop, 4.0, 5.0, 400)]
        public void J28_PriceId_falls_back_to_the_stop_price_for_non_limit_orders(OrderType type, double price, double? stop, int expected)
        {
            var order = new OrderInfo(new ExtendedOrderInfo { OrderPrice = price, StopPrice = stop }) { OrderType = type, Security = Sec(0.01, 2) };
            Assert.Equal(expected, order.PriceId);
        }

        [Fact]
        public void J28_orders_sort_by_date_and_fictitious_types_are_known()
        {
            var orders = new[] { T0.AddMinutes(2), T0, T0.AddMinutes(1) }.Select(d => new OrderInfo(new ExtendedOrderInfo()) { Date = d }).ToList();
            // OrderComparer sorts by Date ascending.
            orders.Sort(new OrderComparer());
            Assert.Equal(new[] { T0, T0.AddMinutes(1), T0.AddMinutes(2) }, orders.Select(o => o.Date));
            // Exactly these four order types report as fictitious.
            Assert.Equal(new[] { OrderType.Fictitious, OrderType.FictitiousFall, OrderType.FictitiousGrowth, OrderType.FictitiousLimit },
                Enum.GetValues<OrderType>().Where(t => t.IsFictitious()));
        }

        [Fact]
        public void J29_comment_strings_parse_and_format()
        {
            // From "$x42#T#y#0.5#S" come id 42, trade name T, slippage 0.5 and signal S. The
            // formatted string joins the id, "T.S", the order type, the slippage and the note.
            var comment = new ExtendedOrderInfo("$x42#T#y#0.5#S") { Note = "n", OrderType = OrderType.Limit };
            Assert.Equal((42L, "T", "S", (double?)0.5), (comment.PortfolioOrderId, comment.TradeName, comment.Signal, comment.Slippage));
            Assert.Equal("42 | T.S |ot=Limit|sp=0.5 | n", comment.GetCommentString());
            // Equals against a string compares it with the encoded form, here with id 0 and an
            // empty slippage field. An unencoded string does not match.
            Assert.True(new CommentInfo("S") { TradeName = "T" }.Equals("$x0#T#y##S"));
            Assert.False(new CommentInfo("Plain").Equals("Plain"));
        }

        [Theory]
        [InlineData("&42", 42L, null, null, null)]
        [InlineData("$x7#Sys#y#1.5#Sys.Sell", 7L, "Sys", "Sys.Sell", 1.5)]
        [InlineData("42#y#0.5#T.Buy", 42L, "T", "T.Buy", 0.5)]
        [InlineData("x#y#z#Plain", 0L, null, "Plain", null)]
        [InlineData("", 0L, null, null, null)]
        public void J29_CommentInfoWithPortfolioId_reads_the_three_formats(string text, long id, string tradeName, string signal, double? slippage)
        {
            var c = new CommentInfoWithPortfolioId(text);
            Assert.Equal((id, tradeName, signal, slippage), (c.PortfolioOrderId, c.TradeName, c.Signal, c.Slippage));
        }

        [Theory]
        [InlineData(null, null, null, false, true)]
        [InlineData("T", null, null, false, false)]
        [InlineData(null, null, "note", false, false)]
        [InlineData(null, null, null, true, false)]
        [InlineData(null, "S", null, true, false)]
        public void J29_IsNullOrEmpty_is_the_opposite_of_IsHasComment(string tradeName, string signal, string note, bool withPortfolioId, bool empty)
        {
            ICommentInfo plain = new CommentInfo { TradeName = tradeName, Signal = signal, Note = note };
            ICommentInfo withPortfolio = new CommentInfoWithPortfolioId(plain, withPortfolioId ? 9 : 0, OrderType.Limit);
            foreach (var c in withPortfolioId ? new[] { withPortfolio } : new[] { plain, withPortfolio })
                Assert.Equal((empty, !empty), (c.IsNullOrEmpty(), c.IsHasComment()));
            Assert.True(((ICommentInfo)null).IsNullOrEmpty());
        }

        [Fact]
        public void J29_copy_compare_and_clear_touch_only_the_layers_both_sides_have()
        {
            var from = new ExtendedOrderInfo("42#y#0.5#T.Buy") { IsBuy = true, OrderPrice = 10, StopPrice = 9, OrderType = OrderType.Stop };
            // CopyTo fills the target's comment, direction, prices and order type, and returns it.
            // With a null target it returns a new object rather than the source.
            var to = (ExtendedOrderInfo)from.CopyTo(new ExtendedOrderInfo());
            Assert.Equal((42L, "T.Buy", true, 10.0, (double?)9, OrderType.Stop), (to.PortfolioOrderId, to.Signal, to.IsBuy, to.OrderPrice, to.StopPrice, to.OrderType));
            Assert.NotSame(from, from.CopyTo(null));

            Assert.True(to.IsCommentEquals(new CommentInfo("T.Buy") { TradeName = "T" }));
            // A portfolio id of 43 against 42 makes the comments differ even though the signal is
            // the same.
            Assert.False(to.IsCommentEquals(new CommentInfoWithPortfolioId("43#y#0.5#T.Buy")));

            // Clear resets the id and signal but leaves the slippage and order type.
            to.Clear();
            Assert.Equal((0L, (string)null, (double?)0.5, OrderType.Stop), (to.PortfolioOrderId, to.Signal, to.Slippage, to.OrderType));
            ((ICommentInfo)null).CopyCommentTo(to = new ExtendedOrderInfo("&5") { Note = "n" });
            Assert.Equal(((string)null, 5L), (to.Note, to.PortfolioOrderId));
        }

        [Fact]
        public void J30_Account_is_known_by_source_and_id()
        {
            var source = new NamedTradeSource("Broker");
            var account = new Account(source, "123", "Main");
            // UniqueId joins the source name and the account id with a colon; Treaty is the id.
            Assert.Equal(("Broker:123", "123"), (account.UniqueId, account.Treaty));
            // Equality uses the source and id, so the name "Main" does not matter.
            Assert.Equal(account, Account.MakeAccountStub(source, "123"));
            Assert.NotEqual(account, new Account(new NamedTradeSource("Other"), "123"));
            Assert.Equal((Account.AccountType.STUB, ""), (Account.MakeAccountStub(source, null).Type, Account.MakeAccountStub(source, null).Name));
            // VisualName reads name:id(source).
            Assert.Equal("Main:123(Broker)", account.VisualName);
            Assert.Equal("Main", new AccountOrder { Account = account }.AccountName);
        }

        [Fact]
        public void J30_AccountInfo_ignores_moves_within_tolerance_and_Update_resets_balances()
        {
            var info = new AccountInfo(Account.MakeAccountStub(new NamedTradeSource("B"), "1"));
            var changes = Changes(info);
            info.FullBalance = 100;
            // This second balance write is within tolerance, so it raises nothing. The plan
            // leverage write also raises nothing, leaving only FullBalance and FactLeverage
            // notified.
            info.FullBalance = 100.00005;
            info.PlanLeverage = 1.00001;
            info.FactLeverage = 2;
            Assert.Equal(new[] { "FullBalance", "FactLeverage" }, changes);
            // Update resets FullBalance to 0 but keeps FactLeverage at 2, and raises one more
            // notification.
            info.Update(info.Account, new[] { "P" });
            Assert.Equal((0.0, 2.0, 1), (info.FullBalance, info.FactLeverage, changes.Count - 1));
        }

        [Fact]
        public void J30_BalanceInfo_rows_match_on_keys_and_notify_real_changes()
        {
            var source = new NamedTradeSource("B");
            var place = new TradePlace("B", "P", "Place", true);
            BalanceInfo Row(string acc) => new BalanceInfo { Account = new Account(source, acc), Security = Sec(0.01, 2), TradePlace = place };
            var row = Row("1");
            var changes = Changes(row);
            row.Balance = 5;
            // Writing the same 5 again raises nothing, while changing to null does, giving two
            // names.
            row.Balance = 5;
            row.Balance = null;

            Assert.Equal(new[] { "Balance", "Balance" }, changes);
            // Rows match on account, security and trade place. ToString joins source, account,
            // place id and security id.
            Assert.True(row == Row("1") && row != Row("2") && row != null);
            Assert.Equal(Row("1").GetHashCode(), row.GetHashCode());
            Assert.Equal("B:1:P:SBER", row.ToString());
        }

        [Fact]
        public void J30_CheckLimitsResult_completes_when_both_sides_are_known()
        {
            var result = new CheckLimitsResult { BuyLimitsCompleted = CheckLimitState.Completed };
            result.LimitsInfo.BuyPaperQty = 5;
            // LimitsCompleted needs both sides past Unset; Failed also counts as known.
            Assert.Equal((false, "Buy is Completed(5) Sell is Unset"), (result.LimitsCompleted, result.ToString()));
            result.SellLimitsCompleted = CheckLimitState.Failed;
            Assert.True(result.LimitsCompleted);
        }

        [Fact]
        public void J31_market_snapshot_and_order_book_rows()
        {
            var sec = Sec(0.5, 1);
            var fin = new FinInfo { Security = sec, Bid = 101.5, Ask = 102, LastUpdate = T0 };
            // Tick is read from the security, and expiry and strike are null when the security
            // sets none.
            Assert.Equal(("SBER:101.5:102", (double?)0.5, (DateTime?)null, (double?)null), (fin.ToString(), fin.Tick, fin.ExpirationDate, fin.Strike));
            // Equality here follows LastUpdate: a row with only the same time is equal, while one
            // with the same bid and no time is not.
            Assert.True(fin == new FinInfo { LastUpdate = T0 } && fin != new FinInfo { Bid = 101.5 });

            var row = new QueueData(sec, T0, 101.5, 10, null) { Operation = QueueDataOperation.NewBuy };
            var next = new QueueData(sec, T0, 101.5, 10, null);
            // Each new row takes the next Id. A clone is equal, while a row with a different Id is
            // not.
            Assert.Equal((row.Id + 1, 0.0), (next.Id, row.MyQuantityBuy));
            Assert.True(row == (QueueData)row.Clone() && row != next);

            var tx = new TransactionInfo { DataSource = new NamedTradeSource("B"), TransactionId = 3, OrderId = -1 };
            // A null message prints as 'NULL' and the comment prints empty.
            Assert.Equal("[DS:B] TransID:3; OrderID:-1; Msg:'NULL' Comment:", tx.ToString());
        }

        [Fact]
        public void J31_ListWrapperIArray_reads_and_writes_through_to_the_list()
        {
            var list = new List<int> { 1, 2, 3 };
            var array = new ListWrapperIArray<int>(list);
            array[0] = 10;
            list.Add(4);
            // The wrapper writes through to the list and sees items added later. Last and
            // LastIndex follow the list's current size.
            Assert.Equal((10, 4, 4, 3), (list[0], array.Count, array.Last, array.LastIndex));
            // Clone returns the same wrapper instance.
            Assert.Same(array, array.Clone());
        }

        [Fact]
        public void J31_FinInfo_reads_expiry_and_strike_only_when_meaningful()
        {
            var fin = new FinInfo { Security = new Security { ExpirationDate = new DateTime(2024, 6, 20), Strike = 250 } };
            Assert.Equal(((DateTime?)new DateTime(2024, 6, 20), (double?)250), (fin.ExpirationDate, fin.Strike));
            // A FinInfo with no security gives null for expiry and active type.
            Assert.Equal(((DateTime?)null, (ActiveType?)null), (new FinInfo().ExpirationDate, new FinInfo().ActiveType));
        }
    }
}
