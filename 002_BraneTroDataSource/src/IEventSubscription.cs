/*
 * Contracts for delivering events to subscribers. A subscription exposes its action, a plain call,
 * and an execution strategy that takes an object array. IDataSourceEvent carries a
 * SynchronizationContext, and ThreadOption names the publisher, UI and background threads.
 */
using System;
using System.Threading;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Defines an object that is capable of keeping a subscription lifetime and 
	/// dispatch messages to subscribers.
	/// </summary>
	/// <typeparam name="TPayload">
	/// Defines the type of the message to be sent to subscribers.
	/// </typeparam>
	public interface IEventSubscription<in TPayload>
	{
		Action<object[]> GetExecutionStrategy();

		/// <summary>
		/// Gets the <see cref="Action{TPayload}"/> to be invoked when events are published.
		/// </summary>
		Action<TPayload> Action { get; }

		void SimpleAction(TPayload argument);
	}

	public interface IDelegateReference
	{
		Delegate Target { get; }
	}

	public interface IDataSourceEvent
	{
		SynchronizationContext SynchronizationContext { get; set; }
	}

	public enum ThreadOption
	{
		PublisherThread = 0,
		UIThread = 1,
		BackgroundThread = 2,
	}
}
