/*
 * Exercises the background-work helpers in AppUtils, the two TimerFactory timers, WaitingTimer and
 * ParallelCalculationHelper. Each test drives the code from the test thread and blocks with a
 * bounded wait, so a stuck worker fails the test instead of hanging it. The class is in the
 * "Global" xUnit collection, so it does not run in parallel with the other tests that swap static
 * hooks such as ProcessNewTask or the locator provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BraneTro.Utils;
using BraneTro.Utils.Profiling;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J04_BackgroundWorkTests
    {
        [Fact]
        public void J04_QueueUserWorkItem_RunsTheActionInBackground()
        {
            var ran = false;
            // The returned task completes once the action has run. Wait(5000) returning true
            // proves this happened within five seconds.
            var task = AppUtils.QueueUserWorkItem(() => ran = true, "J04");

            Assert.True(task.Wait(5000));
            Assert.True(ran);
        }

        [Fact]
        public void J04_QueueUserWorkItem_WrapsFailureWithTaskName()
        {
            var cause = new InvalidOperationException("boom");
            // A throwing action faults the task, and Wait rethrows the fault inside an
            // AggregateException. Its inner exception is a TaskWrapperException whose message
            // carries the task name and whose own inner exception is the original one.
            var task = AppUtils.QueueUserWorkItem(() => throw cause, "Sync", CancellationToken.None);

            var error = Assert.Throws<AggregateException>(() => task.Wait(5000));
            var wrapper = Assert.IsType<TaskWrapperException>(error.InnerException);
            Assert.Equal("Task Sync error", wrapper.Message);
            Assert.Same(cause, wrapper.InnerException);
        }

        [Fact]
        public void J04_ProcessNewTask_ReplacedHookRunsEveryQueuedTask()
        {
            // ProcessNewTask is static, so the original hook is saved here and restored in
            // finally. Without that, later tests would still run through this replacement.
            var saved = AppUtils.ProcessNewTask;
            string seenName = null;
            // The replacement runs the action synchronously on the queuing thread and records the
            // name it is given. A null name reaches the hook as "Unknown".
            AppUtils.ProcessNewTask = (action, name) => { seenName = name; action(); };
            try
            {
                var ran = false;
                Assert.True(AppUtils.QueueUserWorkItem(() => ran = true, null, CancellationToken.None).Wait(5000));
                Assert.True(ran);
                Assert.Equal("Unknown", seenName);
            }
            finally
            {
                AppUtils.ProcessNewTask = saved;
            }
        }

        [Fact]
        public void J04_TimerFactory_TimersFireWithStateAndTheWrapperAsSender()
        {
            object state = null, sender = null;
            // The count of 2 needs one signal from the threading-timer callback and one from the
            // Elapsed handler, so the wait succeeds only when both timers have fired. A due time
            // of 0 with a period of Timeout.Infinite fires the threading timer once, straight
            // away, with "state" passed through.
            using (var done = new CountdownEvent(2))
            using (TimerFactory.CreateThreadingTimer(s => { state = s; done.Signal(); }, "state", 0, Timeout.Infinite))
            using (var timer = TimerFactory.CreateTimer(10))
            {
                // With AutoReset off the timer fires only once. A second Elapsed would signal the
                // CountdownEvent past zero, which throws.
                timer.AutoReset = false;
                timer.Elapsed += (s, e) => { sender = s; done.Signal(); };
                timer.Start();

                Assert.True(done.Wait(5000));
                // The sender seen by Elapsed is the object returned by CreateTimer itself.
                Assert.Same(timer, sender);
                Assert.Equal("state", state);
            }
        }

        [Fact]
        public void J04_WaitingTimer_SkipsTicksDuringAPassAndWaitLetsItFinish()
        {
            var timer = new WaitingTimer(5);
            int running = 0, maxRunning = 0, passes = 0;
            var finished = false;
            using (var started = new ManualResetEventSlim())
            {
                timer.ProcessUpdate += () =>
                {
                    // running counts the passes in progress, and maxRunning keeps the highest
                    // overlap seen. That maximum stays 1 only if ticks that arrive during a pass
                    // are skipped.
                    var now = Interlocked.Increment(ref running);
                    maxRunning = Math.Max(maxRunning, now);
                    Interlocked.Increment(ref passes);
                    started.Set();
                    // The sleep holds the pass open, so any tick that arrives meanwhile would
                    // start an overlapping pass unless the timer skips it.
                    Thread.Sleep(100);
                    finished = true;
                    Interlocked.Decrement(ref running);
                };
                timer.Start();
                Assert.True(started.Wait(5000));
                // Stop is called while the first pass is still sleeping. Wait then blocks until
                // that pass returns, which is why finished is already true at the assertion.
                timer.Stop();
                timer.Wait();

                Assert.True(finished);
                Assert.Equal(1, maxRunning);
                // The bound allows at most one further pass besides the first.
                Assert.True(passes <= 2);
            }
        }

        /// <summary>
        /// A DisposeHelper whose cleanup does nothing. It serves only as the parent whose disposal
        /// releases waiters.
        /// </summary>
        private sealed class Owner : DisposeHelper
        {
            protected override void Dispose(bool disposing) { }
        }

        [Fact]
        public void J04_ParallelCalculationHelper_WaitsForLoadingKeyOrParentDisposal()
        {
            var parent = new Owner();
            var helper = new ParallelCalculationHelper<int>(parent);
            // A key that was never started is not waited on and reports false.
            Assert.False(helper.CheckExistsAndWait(1));

            helper.SetStarted(1);
            // Key 1 is completed after 50 ms on another thread. CheckExistsAndWait on the test
            // thread blocks until SetCompleted and then returns true, and afterwards the key is no
            // longer registered.
            var completer = Task.Run(() => { Thread.Sleep(50); helper.SetCompleted(1); });
            Assert.True(helper.CheckExistsAndWait(1));
            Assert.False(helper.CheckExists(1));
            completer.Wait();

            helper.SetStarted(2);
            // Once the parent is disposed, waiting on a key that is still loading returns true
            // without SetCompleted ever being called, and the key stays registered.
            parent.Dispose();
            Assert.True(helper.CheckExistsAndWait(2));
            Assert.True(helper.CheckExists(2));
        }
    }
}
