/*
 * Hands out one shared instance per event type, created on first request. Each new event receives
 * the SynchronizationContext captured when the aggregator was built, which UIThread subscriptions
 * depend on.
 */
namespace BraneTro.DataSource
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// This class allows decoupled applications to get a hold of events to communicate between them. It provides
	/// all the infrastructure to manage the creation and retrieval of different events.<br/>
	/// It acts as a polymorphic event collection.
	/// </summary>
	public class DataSourceEventAggregator
	{
		/// <summary>
		/// Instanse of event aggregator
		/// </summary>
		public static readonly DataSourceEventAggregator Instance = new DataSourceEventAggregator();

		private readonly Dictionary<Type, IDataSourceEvent> m_events = new Dictionary<Type, IDataSourceEvent>();
		/// <summary>
		/// Captured once, on the thread that runs the static initializer. It is null when that
		/// thread has no context, and then every UIThread subscription throws.
		/// </summary>
		private readonly SynchronizationContext m_syncContext = SynchronizationContext.Current;

		/// <summary>
		/// Locates or creates events for the specified <typeparamref name="TEventType"/>.
		/// </summary>
		/// <typeparam name="TEventType">The type of event to get.
		/// This must inherit from <see cref="EventBase{TPayload}"/>.</typeparam>
		/// <returns>A <typeparamref name="TEventType"/> instance.</returns>
		public TEventType GetEvent<TEventType>()
			where TEventType : IDataSourceEvent, new()
		{
			lock (m_events)
			{
				IDataSourceEvent existingEvent;
				// Lookup and creation share one lock, so concurrent first calls for a type get the
				// same instance.
				if (m_events.TryGetValue(typeof(TEventType), out existingEvent))
				{
					return (TEventType)existingEvent;
				}

				var newEvent = new TEventType();
				newEvent.SynchronizationContext = m_syncContext;
				m_events[typeof(TEventType)] = newEvent;

				return newEvent;
			}
		}
	}

}
