/*
 * Wraps a reference to a subscriber's action and delivers payloads to it. The constructor rejects
 * a null reference or a target that is not an Action<TPayload>. GetExecutionStrategy snapshots the
 * action and returns a wrapper that unpacks the first argument. InvokeAction is the virtual step
 * subclasses override to change the thread the action runs on.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Represents a subscription to an event. This class allows inspection of the <see cref="IDelegateReference"/> that
    /// holds a reference to the subscriber's action.
    /// </summary>
    /// <typeparam name="TPayload">The type of message that will be passed to the subscription action.</typeparam>
    public class EventSubscription<TPayload> : IEventSubscription<TPayload>
    {
		private readonly IDelegateReference m_actionReference;

        /// <summary>
        /// Initializes a new instance of <see cref="EventSubscription{TPayload}"/>.
        /// </summary>
        /// <param name="actionReference">Reference to the subscriber's <see cref="Action{TPayload}"/>.</param>
        public EventSubscription(IDelegateReference actionReference)
        {
            if (actionReference == null)
                throw new ArgumentNullException("actionReference");
            // Only checked at construction.
            if (!(actionReference.Target is Action<TPayload>))
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "InvalidDelegateRerefenceTypeException type:" + typeof(Action<TPayload>).FullName), "actionReference");

            m_actionReference = actionReference;
        }

        /// <summary>
        /// Gets the <see cref="Action{TPayload}"/> to be called when the event is published.
        /// </summary>
        public Action<TPayload> Action
        {
            get { return (Action<TPayload>) m_actionReference.Target; }
        }

        /// <summary>
        /// Gets the thread-context wrapped <see cref="Action{Object}"/> for delivering a payload to a subscriber.
        /// </summary>
        /// <returns>>Thread-context wrapped <see cref="Action{Object}"/> for delivering a payload.</returns>
        public virtual Action<object[]> GetExecutionStrategy()
        {
            // Reading Action once keeps that delegate alive for the wrapper's lifetime. Null is
            // returned when Action yields null.
            var action = Action;
            if (action != null)
            {
                return arguments =>
                    {
                        TPayload argument = default(TPayload);
                        // A missing or empty array, or a null first element, gives
                        // default(TPayload); extra elements are ignored. A first element of the
                        // wrong type throws on the cast.
                        if ((arguments != null) && (arguments.Length > 0) && (arguments[0] != null))
                        {
                            argument = (TPayload) arguments[0];
                        }
                        InvokeAction(action, argument);
                    };
            }
            return null;
        }

		/// <summary>
		/// Call Action on the current thread;
		/// </summary>
		/// <param name="argument"></param>
		public void SimpleAction(TPayload argument)
		{
			// Skips InvokeAction, so even background and dispatcher subscriptions run the action
			// synchronously on the caller's thread.
			Action(argument);
		}

		/// <summary>
        /// Invokes the action.
        /// </summary>
        public virtual void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            action(argument);
        }
    }
}
