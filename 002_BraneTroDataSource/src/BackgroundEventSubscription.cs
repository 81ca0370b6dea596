/*
 * A subscription whose delivery is queued to the thread pool. The publisher returns without
 * waiting, and there is no ordering between deliveries.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Threading;

    /// <summary>
    /// A subscription in which the action is wrapped in a <see cref="T:System.Threading.ThreadPool" /> thread via the <see cref="T:System.Threading.ThreadPool" />, if the event is raised from the UI thread, otherwise it is invoked directly.
    /// </summary>
    /// <typeparam name="TPayload">The type of message that will be passed to the subscription action.</typeparam>
    public class BackgroundEventSubscription<TPayload> : EventSubscription<TPayload>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventSubscription{TPayload}" /> class.
        /// </summary>
        /// <param name="actionReference">The <see cref="IDelegateReference" /> to the <see cref="System.Action{TPayload}" /> to invoke when <see cref="EventSubscription{TPayload}.Publish"/> is called.</param>
        public BackgroundEventSubscription(IDelegateReference actionReference)
            : base(actionReference)
        {
        }

        /// <summary>
        /// Invokes the <see cref="IEventSubscription{TPayload}.Action"/> delegate asynchronously using the <see cref="T:System.Threading.ThreadPool" />.
        /// </summary>
        /// <param name="action">The delegate to be invoked.</param>
        /// <param name="argument">The message that will be invoked on the delegate.</param>
        public override void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            // The action and payload are captured by the closure; the action runs later on a pool
            // thread.
            ThreadPool.QueueUserWorkItem(o => action(argument));
        }
    }
}
