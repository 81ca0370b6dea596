/*
 * Base of a publish/subscribe event: keeps the subscriptions and publishes to them. Publishing
 * asks every subscription for its execution strategy under the lock, drops the subscriptions that
 * give none (their weakly held subscriber is gone), and then runs the strategies outside the lock,
 * in subscription order.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public abstract class EventBase<TPayload> : IDataSourceEvent
    {
        private readonly List<IEventSubscription<TPayload>> m_subscriptions = new List<IEventSubscription<TPayload>>();

        /// <summary>
        /// Context on which UIThread subscriptions run; set by the event aggregator.
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        /// <summary>
        /// Callers lock this collection while they read or change it.
        /// </summary>
        protected ICollection<IEventSubscription<TPayload>> Subscriptions => m_subscriptions;

        protected virtual void InternalSubscribe(IEventSubscription<TPayload> subscription)
        {
            if (subscription == null)
                throw new ArgumentNullException(nameof(subscription));
            lock (Subscriptions)
            {
                Subscriptions.Add(subscription);
            }
        }

        protected virtual void InternalPublish(params object[] arguments)
        {
            var strategies = new List<Action<object[]>>();
            lock (Subscriptions)
            {
                for (var i = m_subscriptions.Count - 1; i >= 0; i--)
                {
                    var strategy = m_subscriptions[i].GetExecutionStrategy();
                    if (strategy == null)
                        m_subscriptions.RemoveAt(i);
                    else
                        strategies.Insert(0, strategy);
                }
            }

            foreach (var strategy in strategies)
                strategy(arguments);
        }
    }
}
