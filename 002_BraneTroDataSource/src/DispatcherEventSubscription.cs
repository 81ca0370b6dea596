/*
 * A subscription that posts each delivery to a captured SynchronizationContext, so the action runs
 * later on that context's thread. The publisher does not wait.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Threading;

    /// <summary>
    /// Represents a subscription to an event that forces the delegate subscribed to the event to be called directly in the UI thread's 
    /// <see cref="Dispatcher"/>.
    /// </summary>
    /// <typeparam name="TPayload">The type of message that will be passed to the subscription action.</typeparam>
    public class DispatcherEventSubscription<TPayload> : EventSubscription<TPayload>
    {
		private readonly SynchronizationContext m_syncContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="DispatcherEventSubcription{TPayload}" /> class.
        /// </summary>
        /// <param name="actionReference">A reference to a <see cref="System.Action{TPayload}"/> that will capture the action that must be executed to deliver the message.</param>
        /// <param name="context"><see cref="SynchronizationContext"/> that capture the UI context.</param>
        public DispatcherEventSubscription(IDelegateReference actionReference, SynchronizationContext context)
            : base(actionReference)
        {
            // Not null-checked here. DataSourceEvent checks the context before building this
            // class.
            m_syncContext = context;
        }

        /// <summary>
        /// Invokes the <see cref="IEventSubscription{TPayload}.Action"/> delegate using the <see cref="Dispatcher"/> captured
        /// in the constructor.
        /// </summary>
        /// <param name="action">The delegate to invoke.</param>
        /// <param name="argument">The parameter to pass to the <paramref name="action"/> delegate.</param>
        public override void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            // The payload travels as the Post state and is cast back in the callback.
            m_syncContext.Post(o => action((TPayload) o), argument);
        }
    }
}
