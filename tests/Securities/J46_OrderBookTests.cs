/*
 * Checks the order book a security keeps as two lists of QueueData lines. The buy side is ordered
 * from the highest price down and the sell side from the lowest price up. Lines reach the book in
 * three ways: by row index through Update and UpdateList, by price level through the insert,
 * merge, replace, update and remove calls, and as whole lists through SetQueue and ClearQueue. The
 * Prices helper reduces a side to its price sequence, so each assert checks both the order and the
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class J46_OrderBookTests
    {
        /// <summary>
        /// Projects a side to its prices, so that one Assert.Equal checks the ordering and the
        /// count together.
        /// </summary>
        private static double[] Prices(IEnumerable<QueueData> side) => side.Select(q => q.Price).ToArray();

        /// <summary>
        /// A null buy or sell quantity leaves that side of the line unset, and each line is stamped
        /// with the current time.
        /// </summary>
        private static QueueData Line(SecurityHelper sec, double price, double? buy, double? sell) => new QueueData(sec, DateTime.Now, price, buy, sell);

        [Fact]
        public void J46_OfflineSecurity_KeepsItsBookByRowsAndByPriceLevels()
        {
            // The offline security's FinInfo points back at the security, and its currency starts
            // at the helper's default.
            var sec = new OfflineSecurity { Id = "SBER", Folder = "offline", MoneyDecimals = 2 };
            Assert.Same(sec, sec.FinInfo.Security);
            Assert.Equal(SecurityHelper.DefaultCurrency, sec.Currency);

            // Each call writes one row index into both sides. Row 0 takes 100 with 5 on the buy
            // side and 101 with 7 on the sell side, and row 1 takes 99 and 102.
            sec.Update(0, 5, 100, 5, 101, 7);
            sec.Update(1, 5, 99, 4, 102, 8);
            Assert.Equal(new[] { 100d, 99 }, Prices(sec.BuyData));
            Assert.Equal(new[] { 101d, 102 }, Prices(sec.SellData));
            Assert.Equal((5d, 7d), (sec.BuyData[0].QuantityBuy.Value, sec.SellData[0].QuantitySell.Value));

            // A buy at 101 reaches the best ask of 101. With fixOtherSide set, that sell level is
            // removed, so the buy side becomes 101, 100, 99 and only 102 is left to sell.
            sec.InsertOrReplaceQueueLine(Line(sec, 101, 9, null), true, fixOtherSide: true);
            Assert.Equal(new[] { 101d, 100, 99 }, Prices(sec.BuyData));
            Assert.Equal(new[] { 102d }, Prices(sec.SellData));
        }

        /// <summary>
        /// Trace of the three cases. A zero price at row 2 cuts five rows to two. With nrows 3,
        /// five rows are cut to three before row 1 is set to 50. Two rows are padded to five (row 4
        /// plus one) before row 4 is set.
        /// </summary>
        [Theory]
        [InlineData(5, 2, 5, 0, 2)]   // a zero price cuts the side to the rows above it
        [InlineData(5, 1, 3, 50, 3)]  // rows past nrows are dropped before the update
        [InlineData(2, 4, 10, 50, 5)] // a missing row is padded up to
        public void J46_UpdateList_RowRules(int rows, int row, int nrows, double price, int expectedCount)
        {
            var sec = new SecurityHelper { Id = "X" };
            var list = Enumerable.Range(0, rows).Select(i => Line(sec, 100 - i, 1, null)).ToList();
            // Writes the price with a buy quantity of 3 and no sell quantity into the given row.
            sec.UpdateList(list, row, nrows, price, 3, null);
            Assert.Equal(expectedCount, list.Count);
            // Only a positive price leaves a row at index row to check.
            if (price > 0)
                Assert.Equal((price, 3d), (list[row].Price, list[row].QuantityBuy.Value));
        }

        [Fact]
        public void J46_PriceLevels_InsertMergeReplaceUpdateAndRemove()
        {
            var sec = new SecurityHelper { Id = "X" };
            foreach (var p in new[] { 99d, 101, 100 })
                sec.InsertQueueLine(Line(sec, p, 1, null), true, false);
            var second100 = Line(sec, 100, 2, null);
            sec.InsertQueueLine(second100, true, false);
            Assert.Equal(new[] { 101d, 100, 100, 99 }, Prices(sec.BuyData));
            // A second line at an existing price goes after the first one, at index 2 rather than
            // 1.
            Assert.Same(second100, sec.BuyData[2]);
            sec.InsertQueueLine(Line(sec, 100, 6, null), true, true); // checkLine drops one level at that price first
            // Because one 100 line was dropped before the insert, the count stays at four.
            Assert.Equal(new[] { 101d, 100, 100, 99 }, Prices(sec.BuyData));

            sec.InsertOrMergeQueueLine(Line(sec, 102, null, 5), false);
            sec.InsertOrMergeQueueLine(Line(sec, 103, null, 1), false);
            sec.InsertOrMergeQueueLine(Line(sec, 102, null, 2), false);
            Assert.Equal(new[] { 102d, 103 }, Prices(sec.SellData));
            // Merging a second 102 adds the quantities: 5 + 2 = 7, and no new level is created.
            Assert.Equal(7, sec.SellData[0].QuantitySell);
            sec.InsertOrReplaceQueueLine(Line(sec, 102, null, 4), false);
            // Replace overwrites the quantity instead of adding to it, so 7 becomes 4.
            Assert.Equal(4, sec.SellData[0].QuantitySell);

            // Looks the line up by Id and sets its quantity on the named side.
            sec.UpdateQueueLine(false, sec.SellData[1].Id, 11);
            Assert.Equal(11, sec.SellData[1].QuantitySell);
            // The three removals work by Id (the top 101 line), by price (99) and by an Id of -1.
            // No line has the Id -1, so the sell side keeps both its lines.
            sec.RemoveQueueLine(true, sec.BuyData[0].Id);
            sec.RemoveQueueLine(true, 99.0);
            sec.RemoveQueueLine(false, -1L);
            Assert.Equal(new[] { 100d, 100 }, Prices(sec.BuyData));
            Assert.Equal(2, sec.SellData.Count);

            // A sell at 102.5 is above the best bid of 100, so no buy line is removed.
            sec.InsertOrReplaceQueueLine(Line(sec, 102.5, null, 1), false, fixOtherSide: true);
            Assert.Equal(new[] { 100d, 100 }, Prices(sec.BuyData));
            // A sell at 100 reaches both buy lines at 100, so the whole buy side is cleared.
            sec.InsertOrReplaceQueueLine(Line(sec, 100, null, 1), false, fixOtherSide: true);
            Assert.Empty(sec.BuyData);
        }

        [Fact]
        public void J46_SetQueue_KeepsTheCallersListAndLeavesANullSide_ClearQueueStartsNewLists()
        {
            var sec = new SecurityHelper { Id = "X" };
            var buy = new List<QueueData> { Line(sec, 100, 1, null) };
            sec.SetQueue(buy, new[] { Line(sec, 101, null, 1) });
            // SetQueue stores the caller's list instance itself, not a copy.
            Assert.Same(buy, sec.BuyData);
            // A null side leaves that side as it was, while an empty array empties the sell side.
            sec.SetQueue(null, Array.Empty<QueueData>());
            Assert.Same(buy, sec.BuyData);
            Assert.Empty(sec.SellData);
            // ClearQueue gives the security fresh empty lists, so the caller's list still holds
            // its one line afterwards.
            sec.ClearQueue();
            Assert.Empty(sec.BuyData);
            Assert.Single(buy);
        }
    }
}
