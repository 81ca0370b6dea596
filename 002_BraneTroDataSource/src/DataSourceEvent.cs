/*
 * A typed publish/subscribe event. Every Subscribe overload funnels into the virtual one. It wraps
 * the action in a DelegateReference, strong or weak by flag, and picks a subscription class by
 * ThreadOption, which fixes where the action runs. Publish hands the payload to the base event's
 * InternalPublish. Unsubscribe and Contains search Subscriptions by delegate equality while
 * holding a lock on that collection.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A reusable event class where the constructor allows to specify the Dispatcher
    /// on which the subscribers will be called.
    /// </summary>
    /// <typeparam name="TPayload">The type of message that the pubsub event is to carry as a payload.</typeparam>
    public class DataSourceEvent<TPayload> : EventBase<TPayload>
    {
        /// <summary>
        /// Subscribes a delegate to an event that will be published on the <see cref="T:System.Threading.SynchronizationContext" /> that is current for the subscriber, with standard 
        /// notification and a strong reference to the subscriber.
        /// </summary>
        /// <remarks>
        /// Because the delegate is subscribed with a strong reference, the subscriber will not be garbage collected.
        /// To be able to garbage collect the subscriber, use an overload of this method with a <paramref name="keepSubscriberReferenceAlive"/> parameter and pass in <see langword="false" />.
        /// </remarks>
        /// <param name="action">An <see cref="Action{TPayload}" /> delegate to invoke when <see cref="Publish">publishing</see> the event.</param>
        public void Subscribe(Action<TPayload> action)
        {
            // Passes false for keepSubscriberReferenceAlive, through the two-argument overload.
            Subscribe(action, ThreadOption.PublisherThread);
        }

        /// <summary>
        /// Subscribes a delegate to an event with a strong reference to the subscriber, with the specified notification.
        /// </summary>
        /// <remarks>
        /// Because the delegate is subscribed with a strong reference, the subscriber will not be garbage collected.
        /// To be able to garbage collect the subscriber, use an overload of this method with a <paramref name="keepSubscriberReferenceAlive"/> parameter and pass in <see langword="false" />.
        /// </remarks>
        /// <param name="action">An <see cref="Action{TPayload}" /> delegate to invoke when <see cref="Publish">publishing</see> the event.</param>
        /// <param name="threadOption">The <see cref="ThreadOption"/> that specifies the thread on which the <paramref name="action"/> delegate will be invoked.</param>
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            // Passes false for keepSubscriberReferenceAlive.
            Subscribe(action, threadOption, false);
        }

        /// <summary>
        /// Subscribes a delegate to an event that will be published on the <see cref="SynchronizationContext" /> current for the subscriber, specifying whether to keep the subscriber reference 
        /// alive (using a strong reference) or whether to have a weak subscription.
        /// </summary>
        /// <remarks>
        /// If the control or form implementing the scriber implements <see cref="IDisposable"/>, it is suggested that the Unsubscribe method is used in the Dispose method.
        /// </remarks>
        /// <param name="action">An <see cref="Action{TPayload}" /> delegate to invoke when <see cref="Publish">publishing</see> the event.</param>
        /// <param name="keepSubscriberReferenceAlive">When <see langword="true"/>, the <see cref="IEventSubscription{TPayload}"/> will hold a strong reference the subscriber. Use <see langword="false"/> to use a weak reference, and allow the subscriber to be garbage collected.</param>
        public void Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
        }

        /// <summary>
        /// Subscribes a delegate to an event, specifying whether to keep the subscriber reference alive (using a strong reference) or whether to have a weak subscription.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Note that using strong references can cause memory leaks if the subscribers are not unsubscribed. Use strong references only
        /// when the subscriber instance lifetime is the same (or greater) than the pub sub event instance (such as subscription to a singleton/application model instance events),
        /// to avoid memory leaks.
        /// </para>
        /// <para>
        /// Subscribing to an event with a strong reference to make sure the handler is called is an anti-pattern and should never
        /// be used. Other options to make sure a handler fires, in order of preference, are:
        /// <list type="bullet">
        /// <item><description>Use a separate specialized command, controller, or service class that is constructor-called from the class
        /// that needs to handle the event, and have it subscribe to the event.</description></item>
        /// <item><description>Store handler (typically a private field or property) for Views and ViewModels, which are typically constructed 
        /// or resolved via IoC well before the events are raised.</description></item>
        /// <item><description>Use a module initializer class that is guaranteeded to be constructor-called before the event is published.</description></item>
        /// </list>
        /// </para>
        /// </remarks>
        /// <param name="action">An <see cref="Action{TPayload}" /> delegate to invoke when <see cref="Publish">publishing</see> the event.</param>
        /// <param name="threadOption">The <see cref="ThreadOption"/> that specifies the thread on which the <paramref name="action"/> delegate will be invoked.</param>
        /// <param name="keepSubscriberReferenceAlive">When <see langword="true"/>, the <see cref="IEventSubscription{TPayload}"/> will hold a strong reference the subscriber. Use <see langword="false"/> to use a weak reference, and allow the subscriber to be garbage collected.</param>
        public virtual void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            // The flag decides whether DelegateReference holds the action strongly or weakly.
            IDelegateReference actionReference = new DelegateReference(action, keepSubscriberReferenceAlive);
            IEventSubscription<TPayload> subscription;
            switch (threadOption)
            {
                case ThreadOption.PublisherThread:
                    subscription = new EventSubscription<TPayload>(actionReference);
                    break;
                case ThreadOption.BackgroundThread:
                    subscription = new BackgroundEventSubscription<TPayload>(actionReference);
                    break;
                case ThreadOption.UIThread:
                    // UIThread needs the SynchronizationContext set on the event by its creator.
                    // When it is null this throws before anything is subscribed.
                    if (SynchronizationContext == null)
                        throw new InvalidOperationException("EventAggregatorNotConstructedOnUIThread");
                    subscription = new DispatcherEventSubscription<TPayload>(actionReference, SynchronizationContext);
                    break;
                // Any unlisted enum value gets publisher-thread delivery.
                default:
                    subscription = new EventSubscription<TPayload>(actionReference);
                    break;
            }
            // The base class adds the subscription to its collection.
            InternalSubscribe(subscription);
        }

        /// <summary>
        /// Publishes the event, calling all registered subscriber actions with the <paramref name="payload"/> provided.
        /// </summary>
        /// <param name="payload">Payload (argument) used to invoke the registered subscriber actions.</param>
        public virtual void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }

        /// <summary>
        /// Unsubscribes the specified subscriber. 
        /// </summary>
        /// <remarks>
        /// In case the calling agent is a control or form that implements <see cref="IDisposable"/>, it is suggested that this method is used in the Dispose method.
        /// </remarks>
        /// <param name="subscriber">The subscriber.</param>
        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (Subscriptions)
            {
                // C# delegate == compares target and method, so a separate delegate instance for
                // the same method and target also matches. Only the first match is removed: an
                // action subscribed twice needs two calls.
                IEventSubscription<TPayload> subscription = Subscriptions.FirstOrDefault(evt => evt.Action == subscriber);
                if (subscription != null)
                {
                    Subscriptions.Remove(subscription);
                }
            }
        }

        /// <summary>
        /// Returns <see langword="true" /> if there is  a subscriber subscribed, otherwise <see langword="false" />. 
        /// </summary>
        /// <remarks>
        /// In case the calling agent is a control or form that implements <see cref="IDisposable"/>, it is suggested that this method is used in the Dispose method.
        /// </remarks>
        /// <param name="subscriber">Subscriber action.</param>
        public virtual bool Contains(Action<TPayload> subscriber)
        {
            IEventSubscription<TPayload> subscription;
            lock (Subscriptions)
            {
                // Uses the same match as Unsubscribe; the result is tested after the lock is
                // released.
                subscription = Subscriptions.FirstOrDefault(evt => evt.Action == subscriber);
            }
            return subscription != null;
        }
    }
}
