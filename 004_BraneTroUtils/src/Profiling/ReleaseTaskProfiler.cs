/*
 * Forwards every task operation straight to the runtime's own TaskFactory.StartNew, Task.Run,
 * ContinueWith and ConfigureAwait members, with one method per runtime overload, and hands back
 * the runtime's task or awaitable untouched. Callers reach it through the single shared Instance
 * and pass the factory or antecedent task as the first argument, so all scheduling state lives in
 * those objects and none in this class. Nothing is measured or recorded, and the Profile methods
 * return their argument as is, so code written against the interface behaves here exactly as if it
 * called the runtime itself.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraneTro.Utils.Profiling
{
    /// <summary>
    /// Sealed with a private constructor, so Instance is the only object of this type; it holds no
    /// fields, so sharing it across threads carries no state from one caller to another.
    /// </summary>
    public sealed class ReleaseTaskProfiler : ITaskProfiler
    {
        /// <summary>
        /// Created once during type initialization and typed as the interface, so callers cannot
        /// depend on members outside the interface.
        /// </summary>
        public static readonly ITaskProfiler Instance = new ReleaseTaskProfiler();

        private ReleaseTaskProfiler()
        {
        }

        #region TaskFactory

        #region void

        /// <summary>
        /// Options, scheduler and cancellation token not passed here come from taskFactory's own
        /// defaults, so two factories built with different schedulers run the same action
        /// differently. A null taskFactory throws NullReferenceException at the call below, before
        /// the action is looked at.
        /// </summary>
        public Task StartNew(TaskFactory taskFactory, Action action)
        {
            return taskFactory.StartNew(action);
        }

        /// <summary>
        /// If cancellationToken is already cancelled when the task is created, the task ends
        /// Canceled and the action never runs; cancelling later stops it only if the action itself
        /// checks the token.
        /// </summary>
        public Task StartNew(TaskFactory taskFactory, Action action, CancellationToken cancellationToken)
        {
            return taskFactory.StartNew(action, cancellationToken);
        }

        /// <summary>
        /// The explicit scheduler and options override the factory's own ones for this task only.
        /// </summary>
        public Task StartNew(TaskFactory taskFactory, Action action, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
        {
            return taskFactory.StartNew(action, cancellationToken, creationOptions, scheduler);
        }

        /// <summary>
        /// creationOptions replace the factory's default creation options for this task only; for
        /// example LongRunning hints that a dedicated thread may be used instead of a pool thread.
        /// </summary>
        public Task StartNew(TaskFactory taskFactory, Action action, TaskCreationOptions creationOptions)
        {
            return taskFactory.StartNew(action, creationOptions);
        }

        /// <summary>
        /// state is handed unchanged to action as its single argument and is also exposed as the
        /// task's AsyncState, which lets callers avoid capturing variables in a closure.
        /// </summary>
        public Task StartNew(TaskFactory taskFactory, Action<object> action, object state)
        {
            return taskFactory.StartNew(action, state);
        }

        public Task StartNew(TaskFactory taskFactory, Action<object> action, object state, CancellationToken cancellationToken)
        {
            return taskFactory.StartNew(action, state, cancellationToken);
        }

        public Task StartNew(TaskFactory taskFactory, Action<object> action, object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
        {
            return taskFactory.StartNew(action, state, cancellationToken, creationOptions, scheduler);
        }

        public Task StartNew(TaskFactory taskFactory, Action<object> action, object state, TaskCreationOptions creationOptions)
        {
            return taskFactory.StartNew(action, state, creationOptions);
        }

        #endregion void

        #region TResult

        /// <summary>
        /// Same forwarding as the void overloads, but the returned Task&lt;TResult&gt; carries the
        /// function's return value, or its exception when the function throws.
        /// </summary>
        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function)
        {
            return taskFactory.StartNew(function);
        }

        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken)
        {
            return taskFactory.StartNew(function, cancellationToken);
        }

        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
        {
            return taskFactory.StartNew(function, cancellationToken, creationOptions, scheduler);
        }

        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<TResult> function, TaskCreationOptions creationOptions)
        {
            return taskFactory.StartNew(function, creationOptions);
        }

        /// <summary>
        /// The function reads state back as its object parameter and must cast it itself; a wrong
        /// cast faults the returned task.
        /// </summary>
        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state)
        {
            return taskFactory.StartNew(function, state);
        }

        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state, CancellationToken cancellationToken)
        {
            return taskFactory.StartNew(function, state, cancellationToken);
        }

        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
        {
            return taskFactory.StartNew(function, state, cancellationToken, creationOptions, scheduler);
        }

        public Task<TResult> StartNew<TResult>(TaskFactory taskFactory, Func<object, TResult> function, object state, TaskCreationOptions creationOptions)
        {
            return taskFactory.StartNew(function, state, creationOptions);
        }
        #endregion TResult

        #endregion TaskFactory

        #region Task.Run

        #region void

        /// <summary>
        /// Task.Run always queues on TaskScheduler.Default with DenyChildAttach, ignoring any
        /// ambient scheduler, unlike the StartNew overloads that follow the given factory. A null
        /// action throws ArgumentNullException.
        /// </summary>
        public Task Run(Action action)
        {
            return Task.Run(action);
        }

        /// <summary>
        /// A token already cancelled means the action is never invoked and the task is Canceled; a
        /// token cancelled while the action runs has effect only if the action watches it.
        /// </summary>
        public Task Run(Action action, CancellationToken cancellationToken)
        {
            return Task.Run(action, cancellationToken);
        }

        #endregion void

        #region TResult

        public Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        public Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken cancellationToken)
        {
            return Task.Run(function, cancellationToken);
        }

        #endregion TResult

        #region Task

        /// <summary>
        /// For a Func&lt;Task&gt;, Task.Run unwraps the inner task, so the returned task completes
        /// when the asynchronous work returned by function completes, not when function merely
        /// returns it.
        /// </summary>
        public Task Run(Func<Task> function)
        {
            return Task.Run(function);
        }

        public Task Run(Func<Task> function, CancellationToken cancellationToken)
        {
            return Task.Run(function, cancellationToken);
        }

        #endregion Task

        #region Task<TResult>

        /// <summary>
        /// As with Func&lt;Task&gt;, the inner Task&lt;TResult&gt; is unwrapped, so callers get a
        /// Task&lt;TResult&gt; rather than a nested Task&lt;Task&lt;TResult&gt;&gt;.
        /// </summary>
        public Task<TResult> Run<TResult>(Func<Task<TResult>> function)
        {
            return Task.Run(function);
        }

        public Task<TResult> Run<TResult>(Func<Task<TResult>> function, CancellationToken cancellationToken)
        {
            return Task.Run(function, cancellationToken);
        }

        #endregion Task<TResult>

        #endregion

        #region Task.ContinueWith

        #region void

        /// <summary>
        /// A null task throws NullReferenceException at the call below. Without options the
        /// continuation runs however task ends, faulted and canceled included, and is scheduled on
        /// TaskScheduler.Current as it is at the time of this call, not on TaskScheduler.Default.
        /// </summary>
        public Task ContinueWith(Task task, Action<Task> continuationAction)
        {
            return task.ContinueWith(continuationAction);
        }

        public Task ContinueWith(Task task, Action<Task> continuationAction, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationAction, cancellationToken);
        }

        /// <summary>
        /// continuationOptions can restrict when the continuation runs, for example OnlyOnFaulted;
        /// when the antecedent ends another way the returned task becomes Canceled instead of
        /// running the action.
        /// </summary>
        public Task ContinueWith(Task task, Action<Task> continuationAction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, cancellationToken, continuationOptions, scheduler);
        }

        public Task ContinueWith(Task task, Action<Task> continuationAction, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationAction, continuationOptions);
        }

        /// <summary>
        /// Only the scheduler is chosen here; no token is passed and the options stay None, so the
        /// continuation always runs once task completes.
        /// </summary>
        public Task ContinueWith(Task task, Action<Task> continuationAction, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, scheduler);
        }

        /// <summary>
        /// state reaches continuationAction as its second argument, next to the finished antecedent
        /// task passed as the first.
        /// </summary>
        public Task ContinueWith(Task task, Action<Task, object> continuationAction, object state)
        {
            return task.ContinueWith(continuationAction, state);
        }

        public Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationAction, state, cancellationToken);
        }

        public Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, state, cancellationToken, continuationOptions, scheduler);
        }

        public Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationAction, state, continuationOptions);
        }

        public Task ContinueWith(Task task, Action<Task, object> continuationAction, object state, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, state, scheduler);
        }

        #endregion void

        #region TResult

        /// <summary>
        /// The returned task's result is whatever continuationFuction returns after inspecting the
        /// antecedent; an exception it throws faults the returned task, not task.
        /// </summary>
        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction)
        {
            return task.ContinueWith(continuationFuction);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationFuction, cancellationToken);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, cancellationToken, continuationOptions, scheduler);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationFuction, continuationOptions);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, TResult> continuationFuction, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, scheduler);
        }

        /// <summary>
        /// state arrives as the second parameter of continuationFuction and is also stored as the
        /// new task's AsyncState.
        /// </summary>
        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state)
        {
            return task.ContinueWith(continuationFuction, state);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationFuction, state, cancellationToken);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, state, cancellationToken, continuationOptions, scheduler);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationFuction, state, continuationOptions);
        }

        public Task<TResult> ContinueWith<TResult>(Task task, Func<Task, object, TResult> continuationFuction, object state, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, state, scheduler);
        }

        #endregion TResult

        #region Task<T> void

        /// <summary>
        /// continuationAction receives the typed Task&lt;T&gt;, so it can read Result directly;
        /// reading Result on a faulted antecedent rethrows its exception wrapped in an
        /// AggregateException.
        /// </summary>
        public Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction)
        {
            return task.ContinueWith(continuationAction);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationAction, cancellationToken);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, cancellationToken, continuationOptions, scheduler);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationAction, continuationOptions);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>> continuationAction, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, scheduler);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state)
        {
            return task.ContinueWith(continuationAction, state);
        }

        /// <summary>
        /// If cancellationToken is cancelled before task finishes, the returned task becomes
        /// Canceled and continuationAction is skipped.
        /// </summary>
        public Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationAction, state, cancellationToken);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, state, cancellationToken, continuationOptions, scheduler);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationAction, state, continuationOptions);
        }

        public Task ContinueWith<T>(Task<T> task, Action<Task<T>, object> continuationAction, object state, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationAction, state, scheduler);
        }

        #endregion Task<T> void

        #region Task<T> TResult

        /// <summary>
        /// Chains a typed antecedent into a typed result; for example a Task&lt;int&gt; whose
        /// continuation returns its Result as a string gives a Task&lt;string&gt;.
        /// </summary>
        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction)
        {
            return task.ContinueWith(continuationFuction);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationFuction, cancellationToken);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, cancellationToken, continuationOptions, scheduler);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationFuction, continuationOptions);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, TResult> continuationFuction, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, scheduler);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state)
        {
            return task.ContinueWith(continuationFuction, state);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, CancellationToken cancellationToken)
        {
            return task.ContinueWith(continuationFuction, state, cancellationToken);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, state, cancellationToken, continuationOptions, scheduler);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, TaskContinuationOptions continuationOptions)
        {
            return task.ContinueWith(continuationFuction, state, continuationOptions);
        }

        public Task<TResult> ContinueWith<T, TResult>(Task<T> task, Func<Task<T>, object, TResult> continuationFuction, object state, TaskScheduler scheduler)
        {
            return task.ContinueWith(continuationFuction, state, scheduler);
        }

        #endregion Task<T> TResult

        #endregion Task.ContinueWith

        #region Free Profile

        /// <summary>
        /// Returns the same task instance with no wrapping, so identity comparisons, awaiting and
        /// status checks all see the original task.
        /// </summary>
        public Task Profile(Task task)
        {
            return task;
        }

        /// <summary>
        /// Generic form of the same identity pass-through; the result type T is kept.
        /// </summary>
        public Task<T> Profile<T>(Task<T> task)
        {
            return task;
        }

        #endregion

        #region ConfigureAwait

        /// <summary>
        /// Passing false makes an await resume without posting back to the captured
        /// SynchronizationContext or scheduler; true behaves the same as awaiting task directly.
        /// </summary>
        public ConfiguredTaskAwaitable ConfigureAwait(Task task, bool continueOnCapturedContext)
        {
            return task.ConfigureAwait(continueOnCapturedContext);
        }

        /// <summary>
        /// Typed form; awaiting the awaitable yields task's T result.
        /// </summary>
        public ConfiguredTaskAwaitable<T> ConfigureAwait<T>(Task<T> task, bool continueOnCapturedContext)
        {
            return task.ConfigureAwait(continueOnCapturedContext);
        }

        #endregion
    }
}
