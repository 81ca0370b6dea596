/*
 * Checks TransactionOperations, which keeps the transactions of a CachedTransactions store
 * reachable both by their own id and by the order they belong to. The tests cover lookups and
 * removal, and which transaction the order index keeps when several share an order. They also show
 * that updates work without Initialize and that a FastDataStorage hands back the same pending
 * object. The last test covers which transactions ClearOldAndEmptyTransaction drops, given a map
 * of orders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraneTro.DataSource;
using BraneTro.DataSource.Entity;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>Global: the age of transactions is counted from the application clock.</summary>
    [Collection("Global")]
    public class J36_TransactionOperationsTests
    {
        /// <summary>
        /// All transactions in these tests are added through this helper; a null date stays null
        /// until something assigns one.
        /// </summary>
        private static void Put(TransactionOperations ops, TradeNumber id, TradeNumber orderId, DateTime? date)
        {
            var t = ops.BeginUpdate(id);
            t.OrderId = orderId;
            t.Date = date;
            ops.EndUpdate(id, t);
        }

        [Fact]
        public void J36_TransactionOperations_index_transactions_by_id_and_order()
        {
            var ops = new TransactionOperations(new CachedTransactions(new FileCacheDataProvider()));
            ops.Initialize();
            Put(ops, 1L, default(TradeNumber), DateTime.Today);
            // A transaction with the default order number counts as empty.
            Assert.True(ops.HasEmptyTransaction());

            Put(ops, 1L, 42L, DateTime.Today);
            Put(ops, 2L, 42L, DateTime.Today.AddDays(-1));
            Assert.False(ops.HasEmptyTransaction());
            // Both 1 and 2 belong to order 42; the order index returns 1, dated today, over 2,
            // dated yesterday.
            Assert.Equal((TradeNumber)1L, ops.GetByOrderId(42L).Id);
            // Has is true for an order id too: here 42 is only an order id, 2 a transaction id and
            // 3 neither.
            Assert.True(ops.Has(42L) && ops.Has(2L) && !ops.Has(3L));
            Assert.Equal(2, ops.Count);

            ops.Remove(1L);
            Assert.False(ops.Has(1L));
            Assert.Equal(new TradeNumber[] { 2L }, ops.GetAll().Select(t => t.Id));
        }

        [Fact]
        public void J36_The_order_index_keeps_the_newer_transaction_when_an_older_one_moves_onto_its_order_or_leaves()
        {
            var ops = new TransactionOperations(new CachedTransactions(new FileCacheDataProvider()));
            Put(ops, 1L, 42L, DateTime.Today);
            Put(ops, 2L, 41L, DateTime.Today.AddDays(-1));

            // Moving transaction 2 from order 41 onto 42 empties 41 but does not displace the
            // newer transaction 1. Removing 2 afterwards still leaves 42 pointing at 1.
            ops.ChangeOrderId(41L, 42L);
            Assert.Null(ops.GetByOrderId(41L));
            Assert.Equal((TradeNumber)1L, ops.GetByOrderId(42L).Id);
            ops.Remove(2L);
            Assert.Equal((TradeNumber)1L, ops.GetByOrderId(42L).Id);
        }

        [Fact]
        public void J36_BeginUpdate_works_before_anything_filled_the_index()
        {
            var ops = new TransactionOperations(new CachedTransactions(new FileCacheDataProvider()));
            // There is no Initialize call: the first update fills the index by itself, and both
            // lookups return the same object.
            Put(ops, 1L, 42L, DateTime.Today);
            Assert.Same(ops.Get(1L), ops.GetByOrderId(42L));

            var orders = new FastDataStorage<CachedOrderInfo, TradeNumber>(new XmlDataSourceCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).OrdersCache);
            var o = orders.BeginUpdate(5L);
            // Asked twice before EndUpdate, BeginUpdate returns the same pending object, and
            // Remove hands that object back.
            Assert.Same(o, orders.BeginUpdate(5L));
            Assert.Same(o, orders.Remove(5L));
            Assert.False(orders.Has(5L));
        }

        [Fact]
        public void J36_ClearOldAndEmptyTransaction_keeps_recent_and_active_ones()
        {
            var today = DateTime.Today;
            var ops = new TransactionOperations(new CachedTransactions(new FileCacheDataProvider()));
            ops.SetDaysToMakeOld(3); // never below five days
            Put(ops, 1L, 11L, today.AddDays(-6));   // old, its order active: kept
            Put(ops, 2L, 12L, today.AddDays(-6));   // old, its order done: removed
            Put(ops, 3L, 13L, today.AddDays(-6));   // old, no such order: removed
            Put(ops, 4L, 14L, today.AddDays(-5));   // five days: kept
            Put(ops, 5L, 15L, null);                // undated: dated today, kept
            Put(ops, 6L, default(TradeNumber), today); // no order: removed
            var orders = new Dictionary<TradeNumber, OrderInfo>
            {
                [11L] = new OrderInfo(new ExtendedOrderInfo()) { Status = OrderStatus.Active },
                [12L] = new OrderInfo(new ExtendedOrderInfo()) { Status = OrderStatus.Executed },
            };

            // The result counts the removed transactions: 2, 3 and 6. Transactions 4 and 5 have no
            // entry in the map and survive on their age alone.
            Assert.Equal(3, ops.ClearOldAndEmptyTransaction(orders));
            Assert.Equal(new TradeNumber[] { 1L, 4L, 5L }, ops.GetAll().Select(t => t.Id).OrderBy(n => n));
            Assert.Equal(today, ops.Get(5L).Date);
            // With 6 gone, no transaction without an order remains.
            Assert.False(ops.HasEmptyTransaction());
        }
    }
}
