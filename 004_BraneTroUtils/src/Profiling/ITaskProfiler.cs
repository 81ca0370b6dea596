/*
 * Declares a contract that mirrors the Task Parallel Library's ways to start, run and continue
 * tasks, so calling code reaches them through an ITaskProfiler instance instead of calling
 * TaskFactory, Task.Run or Task.ContinueWith directly. Each overload keeps the library method's
 * parameters and, where the library method is an instance method, takes the factory or antecedent
 * task as an extra first argument. The interface holds no state, so anything shared between calls
 * belongs to whichever implementation is supplied.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraneTro.Utils.Profiling
{
	/// <summary>
	/// There is one member per library overload, so a call site switches over by moving the
	/// receiver into the first argument: taskFactory.StartNew(a, token) becomes
	/// profiler.StartNew(taskFactory, a, token).
	/// </summary>
	public interface ITaskProfiler
	{
		/// <summary>
		/// The TaskFactory is a parameter rather than state, so one profiler can serve any number
		/// of factories, each with its own default options and scheduler.
		/// </summary>
		Task StartNew(TaskFactory taskFactory, Action action);
		Task StartNew(TaskFactory taskFactory, Action action, CancellationToken cancellationToken);
		Task StartNew(TaskFactory taskFactory, Action action, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler);
		Task StartNew(TaskFactory taskFactory, Action action, TaskCreationOptions creationOptions);
		/// <summary>
		/// The state overloads pass state to the delegate as its only argument, which lets callers
		/// avoid capturing variables in a closure, and state may be null.
		/// </summary>
		Task StartNew(TaskFactory taskFactory, Action<object> action, object state);
		Task StartNew(TaskFactory taskFactory, Action<object> action, object state, CancellationToken cancellationToken);
		Task StartNew(TaskFactory taskFactory, Action<object> action, object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler);
		Task StartNew(TaskFactory taskFactory, Action<object> action, object state, TaskCreationOptions creationOptions);
		
		/// <summary>
		/// The generic overloads return a Task&lt;TResult&gt; whose Result is the function's return
		/// value, as TaskFactory.StartNew&lt;TResult&gt; does.
		/// </summary>
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function, TaskCreationOptions creationOptions);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state, CancellationToken cancellationToken);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler);
		Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state, TaskCreationOptions creationOptions);
		
		/// <summary>
		/// The Run overloads take no factory, matching the static Task.Run, which queues work to
		/// the default thread-pool scheduler.
		/// </summary>
		Task Run(Action action);
		Task Run(Action action, CancellationToken cancellationToken);
		Task<TResult> Run<TResult>(Func<TResult> function);
		Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken cancellationToken);
		/// <summary>
		/// The Func&lt;Task&gt; and Func&lt;Task&lt;TResult&gt;&gt; overloads match Task.Run's
		/// unwrapping forms. The returned task stands for the inner asynchronous work, not just the
		/// call that produced it, so awaiting it waits for that work to finish.
		/// </summary>
		Task Run(Func<Task> function);
		Task Run(Func<Task> function, CancellationToken cancellationToken);
		Task<TResult> Run<TResult>(Func<Task<TResult>> function);
		Task<TResult> Run<TResult>(Func<Task<TResult>> function, CancellationToken cancellationToken);
		
		/// <summary>
		/// The antecedent comes first, and the continuation receives that same task, so it can
		/// inspect its Status or Exception.
		/// </summary>
		Task ContinueWith(Task task, Action<Task> continuationAction);
		Task ContinueWith(Task task, Action<Task> continuationAction, CancellationToken cancellationToken);
		/// <summary>
		/// TaskContinuationOptions such as OnlyOnFaulted can cause the continuation to be cancelled
		/// instead of run, and in that case the returned task ends Canceled.
		/// </summary>
		Task ContinueWith(Task task, Action<Task> continuationAction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task ContinueWith(Task task, Action<Task> continuationAction, TaskContinuationOptions continuationOptions);
		Task ContinueWith(Task task, Action<Task> continuationAction, TaskScheduler scheduler);
		Task ContinueWith(Task task, Action<Task, object> continuationAction, object state);
		Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, CancellationToken cancellationToken);
		Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, TaskContinuationOptions continuationOptions);
		Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, TaskScheduler scheduler);
		
		/// <summary>
		/// These overloads build a Task&lt;TResult&gt; from the continuation's return value. The
		/// antecedent is a plain Task and has no result of its own.
		/// </summary>
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, CancellationToken cancellationToken);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, TaskContinuationOptions continuationOptions);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, TaskScheduler scheduler);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, CancellationToken cancellationToken);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, TaskContinuationOptions continuationOptions);
		Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, TaskScheduler scheduler);
		
		/// <summary>
		/// The Task&lt;T&gt; overloads hand the continuation the typed antecedent, so it can read
		/// Result without a cast. Reading Result on a faulted antecedent throws AggregateException.
		/// </summary>
		Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, CancellationToken cancellationToken);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, TaskContinuationOptions continuationOptions);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, TaskScheduler scheduler);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, CancellationToken cancellationToken);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, TaskContinuationOptions continuationOptions);
		Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, TaskScheduler scheduler);
		
		/// <summary>
		/// T is the antecedent's result type and TResult is the continuation's, for example T = int
		/// and TResult = string when turning a count into a message.
		/// </summary>
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, CancellationToken cancellationToken);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, TaskContinuationOptions continuationOptions);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, TaskScheduler scheduler);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, CancellationToken cancellationToken);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, TaskContinuationOptions continuationOptions);
		Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, TaskScheduler scheduler);

		/// <summary>
		/// Profile accepts a task created elsewhere and returns a task with the same result type,
		/// so it can take in work that was not started through the members above.
		/// </summary>
		Task Profile(Task task);
		Task<T> Profile<T>(Task<T> task);

		/// <summary>
		/// This matches Task.ConfigureAwait: passing false lets the code after the await resume on
		/// any thread instead of the captured synchronization context.
		/// </summary>
		ConfiguredTaskAwaitable ConfigureAwait(Task task, bool continueOnCapturedContext);
		ConfiguredTaskAwaitable<T> ConfigureAwait<T>(Task<T> task, bool continueOnCapturedContext);
	}
}
