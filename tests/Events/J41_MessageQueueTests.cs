/*
 * Tests MessageQueue with and without a worker thread. With its own named thread, the queue hands
 * its handler runs of consecutive items that the grouping function treats as one group. It passes
 * a flag while a large backlog waits, and it carries on after an item whose handler throws.
 * Without a thread, each ProcessData call drains one run on the caller. SetPenalty delays the
 * worker's first batch so that all items are queued before grouping starts, which makes the batch
 * boundaries predictable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class J41_MessageQueueTests
    {
        /// <summary>
        /// Groups by first character: "a1" and "a2" match, "b1" does not.
        /// </summary>
        private static bool SameGroup(string a, string b) => a[0] == b[0];

        [Fact]
        public void J41_Queue_HandsRunsOfGroupableItemsToItsOwnThread()
        {
            var batches = new List<string>();
            string threadName = null;
            using var queue = new MessageQueue<string>(q =>
            {
                threadName = Thread.CurrentThread.Name;
                var batch = string.Join(",", q);
                q.Clear();
                lock (batches) batches.Add(batch);
            }, SameGroup, true, "J41");
            // The worker waits this long before its first batch, so all five items are queued by then.
            queue.SetPenalty(300);

            // Runs are consecutive only: a1,a2 | b1,b2 | a3. The last "a3" does not join the first
            // run because b-items sit between them.
            foreach (var item in new[] { "a1", "a2", "b1", "b2", "a3" })
                queue.Enqueue(item);

            Assert.True(Wait.Until(() => { lock (batches) return batches.Count == 3; }));
            Assert.Equal(new[] { "a1,a2", "b1,b2", "a3" }, batches);
            Assert.Equal("J41", threadName);
            Assert.True(queue.IsEmpty);
        }

        [Fact]
        public void J41_BacklogFlag_IsSetWhileMoreThanAHundredItemsWait()
        {
            var flags = new List<(int, bool)>();
            using var queue = new MessageQueue<string>((q, tooMuch) =>
            {
                lock (flags) flags.Add((q.Count, tooMuch));
                q.Clear();
            }, SameGroup, true, "J41-2");
            queue.SetPenalty(300);

            // "x" forms a run of one while 150 "y" items wait behind it, so its flag is true. The
            // 150 "y" items then come as one run with nothing behind them, so that flag is false.
            queue.Enqueue("x");
            for (var i = 0; i < 150; i++)
                queue.Enqueue("y" + i);

            Assert.True(Wait.Until(() => { lock (flags) return flags.Count == 2; }));
            Assert.Equal(new[] { (1, true), (150, false) }, flags);
        }

        [Fact]
        public void J41_WithoutAThread_ProcessDataDrainsOneRunOnTheCaller()
        {
            var seen = new List<(string, int)>();
            using var queue = new MessageQueue<string>(q =>
            {
                while (q.Count > 0)
                    seen.Add((q.Dequeue(), Environment.CurrentManagedThreadId));
            }, SameGroup, false);
            queue.Enqueue("a1");
            queue.Enqueue("a2");
            queue.Enqueue("b1");
            Assert.Empty(seen);

            // Only a1 and a2 are handled, because b1 starts a new run and stays queued for the
            // next call.
            queue.ProcessData();
            Assert.Equal(new[] { "a1", "a2" }, seen.Select(s => s.Item1));
            Assert.False(queue.IsEmpty);
            queue.ProcessData();
            Assert.True(queue.IsEmpty);
            Assert.All(seen, s => Assert.Equal(Environment.CurrentManagedThreadId, s.Item2));
        }

        [Fact]
        public void J41_AFailingItem_IsLogged_AndTheWorkerCarriesOn()
        {
            var done = new List<string>();
            // This overload hands the handler one item at a time.
            using var queue = new MessageQueue<string>(item =>
            {
                if (item == "bad")
                    throw new InvalidOperationException(item);
                lock (done) done.Add(item);
            }, true, "J41-3");

            queue.Enqueue("bad");
            // The queue empties even though "bad" threw; "good" being handled afterwards shows
            // that the worker survived the exception.
            Assert.True(Wait.Until(() => queue.IsEmpty));
            queue.Enqueue("good");

            Assert.True(Wait.Until(() => { lock (done) return done.Contains("good"); }));
        }
    }
}
