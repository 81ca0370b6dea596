/*
 * Checks the execution contexts. ThreadingExecutionContext.Instance is expected to run queued
 * actions one after another, in the order queued, on one thread named ThreadingExecutionContext.
 * ForeignContext lets the test choose what CheckAccess returns and records InvokeAsync calls
 * instead of running them. This shows that CheckAccessInvokeAsync runs an action at once only when
 * access is granted, and otherwise hands it to InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J17_ExecutionContextTests
    {
        private sealed class ForeignContext : IExecutionContext
        {
            public readonly List<Action> Queued = new List<Action>();
            public bool HasAccess;

            public bool CheckAccess() => HasAccess;

            public void InvokeAsync(Action action) => Queued.Add(action);
        }

        [Fact]
        public void J17_ThreadingExecutionContext_RunsActionsInOrderOnOneWorker()
        {
            var order = new List<int>();
            var threads = new HashSet<string>();
            using (var done = new ManualResetEventSlim())
            {
                for (var i = 1; i <= 3; i++)
                {
                    var number = i;
                    // number is copied for each loop pass, so each action adds its own value
                    // rather than the final value of i.
                    ThreadingExecutionContext.Instance.InvokeAsync(() =>
                    {
                        order.Add(number);
                        threads.Add(Thread.CurrentThread.Name);
                        // The signal is queued from inside the last action, so it runs only after
                        // actions 1 to 3 have finished on the worker.
                        if (number == 3)
                            ThreadingExecutionContext.Instance.InvokeAsync(done.Set);
                    });
                }

                // The bounded wait makes the test fail rather than hang if the worker never runs
                // the actions.
                Assert.True(done.Wait(5000));
            }
            Assert.Equal(new[] { 1, 2, 3 }, order);
            Assert.Equal(new[] { "ThreadingExecutionContext" }, threads);
        }

        [Fact]
        public void J17_CheckAccessInvokeAsync_RunsInlineOnlyWithAccess()
        {
            var context = new ForeignContext();
            var runs = 0;

            context.CheckAccessInvokeAsync(() => runs++);
            // Without access the action is queued and not run.
            Assert.Equal(0, runs);
            Assert.Single(context.Queued);

            context.HasAccess = true;
            context.CheckAccessInvokeAsync(() => runs++);
            Assert.Equal(1, runs);
            Assert.Single(context.Queued);
            // Called from the test thread, CheckAccess on the shared instance is expected to
            // return true.
            Assert.True(ThreadingExecutionContext.Instance.CheckAccess());
        }
    }
}
