/*
 * Tests the event aggregator: it returns one shared event object per event type, and it delivers a
 * published value on the publishing thread, on a background thread, or through the UI context
 * captured when the singleton was first touched. Unsubscribing stops delivery and removes one
 * subscription per call, and subscribers held without keep-alive are dropped once collected. A
 * static queue-based SynchronizationContext is current only while the singleton is first touched.
 * UI-thread deliveries therefore wait in that queue until a test pumps it on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class J40_EventAggregatorTests
    {
        /// <summary>The host's UI thread: posted work waits in a queue until the loop pumps it.</summary>
        private sealed class UiContext : SynchronizationContext
        {
            /// <summary>
            /// Post only enqueues a callback and its state, so no UI-thread delivery runs until
            /// Pump is called.
            /// </summary>
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => m_posted.Enqueue((d, state));
            public void Pump()
            {
                // Runs each callback on the calling thread, including any posted during the drain,
                // until the queue is empty.
                while (m_posted.TryDequeue(out var item))
                    item.Item1(item.Item2);
            }
        }

        private sealed class Subscriber
        {
            /// <summary>
            /// Static and shared by every Subscriber instance, so each test resets it before
            /// publishing; it is incremented atomically.
            /// </summary>
            public static int Calls;
            public void On(VolumeData data) => Interlocked.Increment(ref Calls);
        }

        /// <summary>
        /// Static so the context the singleton captures is the same object the tests later pump.
        /// </summary>
        private static readonly UiContext s_ui = new UiContext();

        static J40_EventAggregatorTests()
        {
            // The aggregator captures the context of the thread that first touches it.
            var old = SynchronizationContext.Current;
            // Installed only around the first touch; the finally restores the previous context so
            // the test thread is not left on the queue context.
            SynchronizationContext.SetSynchronizationContext(s_ui);
            try { Touch(); }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }

        /// <summary>
        /// Not inlined, so the singleton's first access happens in this call while s_ui is current.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Touch() => _ = DataSourceEventAggregator.Instance;

        [Fact]
        public void J40_Publish_ReachesSubscribersOnTheirThreads_AndUnsubscribeStopsDelivery()
        {
            var ev = DataSourceEventAggregator.Instance.GetEvent<DataSourceEvent<string>>();
            // A second GetEvent for the same type must return the very same event object.
            Assert.Same(ev, DataSourceEventAggregator.Instance.GetEvent<DataSourceEvent<string>>());
            var testThread = Thread.CurrentThread;
            string onPublisher = null, onUi = null;
            Thread uiThread = null, background = null;
            var backgroundDone = new ManualResetEventSlim();
            Action<string> publisher = s => onPublisher = s;
            Action<string> ui = s => { onUi = s; uiThread = Thread.CurrentThread; };
            Action<string> bg = s => { background = Thread.CurrentThread; backgroundDone.Set(); };
            // This subscription has no thread option, so it runs synchronously inside Publish on
            // the test thread.
            ev.Subscribe(publisher, true);
            ev.Subscribe(ui, ThreadOption.UIThread, true);
            ev.Subscribe(bg, ThreadOption.BackgroundThread, true);

            ev.Publish("tick");

            // The publisher-thread subscriber has already run by the time Publish returns.
            Assert.Equal("tick", onPublisher);
            // The background delivery gets up to five seconds before the test fails.
            Assert.True(backgroundDone.Wait(5000));
            Assert.NotSame(testThread, background);
            // The UI delivery is still sitting in s_ui's queue at this point.
            Assert.Null(onUi);
            s_ui.Pump();
            Assert.Equal("tick", onUi);
            // Pump ran on the test thread, so the UI subscriber saw that thread.
            Assert.Same(testThread, uiThread);

            ev.Unsubscribe(publisher);
            ev.Unsubscribe(ui);
            ev.Unsubscribe(bg);
            Assert.False(ev.Contains(publisher));
            ev.Publish("again");
            // "again" reached no one, so the last value recorded is still "tick".
            Assert.Equal("tick", onPublisher);
        }

        [Fact]
        public void J40_UIThreadSubscription_WithoutAContext_ThrowsAndSubscribesNothing()
        {
            var ev = new DataSourceEvent<int>();
            Action<int> action = i => { };

            // With no UI context to post to, subscribing for the UI thread throws, and the failed
            // call must leave no subscription behind.
            Assert.Throws<InvalidOperationException>(() => ev.Subscribe(action, ThreadOption.UIThread));
            Assert.False(ev.Contains(action));
        }

        [Fact]
        public void J40_Unsubscribe_RemovesOneOfTwoEqualSubscriptions()
        {
            var ev = new DataSourceEvent<VolumeData>();
            var subscriber = new Subscriber();
            // The same method group subscribed twice gives two equal subscriptions, and each
            // Unsubscribe removes only one of them.
            ev.Subscribe(subscriber.On, true);
            ev.Subscribe(subscriber.On, true);

            ev.Unsubscribe(subscriber.On);
            Assert.True(ev.Contains(subscriber.On));
            ev.Unsubscribe(subscriber.On);
            Assert.False(ev.Contains(subscriber.On));
        }

        /// <summary>
        /// The temporary subscriber is reachable only from the event's own reference. With
        /// keepAlive false, a collection removes it before Publish, so only the live subscriber
        /// counts.
        /// </summary>
        [Theory]
        [InlineData(false, false, 1)]
        [InlineData(true, false, 2)]
        [InlineData(false, true, 1)]  // the collected first subscriber is passed over
        [InlineData(true, true, 1)]   // only the first subscriber hears a VolumeDataEvent
        public void J40_WeakSubscribersAreDroppedOnceCollected_KeptAliveOnesStillHear(bool keepAlive, bool volumeEvent, int expectedCalls)
        {
            DataSourceEvent<VolumeData> ev = volumeEvent ? new VolumeDataEvent() : new DataSourceEvent<VolumeData>();
            var live = new Subscriber();
            // Reset because earlier cases have already added to the shared counter.
            Subscriber.Calls = 0;
            SubscribeTemporary(ev, keepAlive);
            ev.Subscribe(live.On, true);
            // Collecting and waiting for finalizers makes sure an unreferenced temporary
            // subscriber is gone before publishing.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            ev.Publish(new VolumeData("p", false, 1));

            Assert.Equal(expectedCalls, Subscriber.Calls);
            // Keeps the live subscriber reachable until after the assertion, so only the temporary
            // one can be collected.
            GC.KeepAlive(live);
        }

        /// <summary>
        /// Not inlined, so the new Subscriber is referenced only inside this frame and is
        /// collectable once it returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeTemporary(DataSourceEvent<VolumeData> ev, bool keepAlive)
        {
            ev.Subscribe(new Subscriber().On, keepAlive);
        }
    }
}
