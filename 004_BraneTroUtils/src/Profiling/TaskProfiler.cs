/*
 * Routes every task start, continuation, profiling await and ConfigureAwait call through one
 * replaceable ITaskProfiler held in a static field, so measurement can be switched without
 * touching call sites. Each public method only forwards its arguments unchanged, in parameter
 * order, to the matching member of that profiler and returns what it returns; none adds logic of
 * its own. The field starts as ReleaseTaskProfiler.Instance, and SetProfiler replaces it for the
 * whole process. Each call reads the field when it runs, so a swap affects only calls made
 * afterwards and tasks created earlier keep what the previous profiler gave them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraneTro.Utils.Profiling {
    /// <summary>
    /// Методы расширения для Task-ов
    /// </summary>
    /// <seealso href="https://msdn.microsoft.com/en-us/library/system.threading.tasks.task(v=vs.110).aspx"/>
    public static class TaskProfiler {
        /// <summary>
        /// Replaces the profiler behind every method of this class, for all callers and threads at
        /// once. Null is accepted here, but every later forwarding call then dereferences a null
        /// field and throws NullReferenceException. Calls made before the swap already went through
        /// the old profiler.
        /// </summary>
        public static void SetProfiler(ITaskProfiler profiler) {
            s_profiler = profiler;
        }

        /// <summary>
        /// The static initializer sets this before the class is first used, so the field is never
        /// null unless SetProfiler is given null.
        /// </summary>
        private static ITaskProfiler s_profiler = ReleaseTaskProfiler.Instance;

        #region TaskFactory - расширения
        /// <summary>
        /// The Ex suffix is needed because TaskFactory has StartNew instance methods with these
        /// same parameter lists, and C# binds an instance method before any extension method, so an
        /// extension named StartNew would never be reached. The factory itself is handed to the
        /// profiler along with the delegate.
        /// </summary>
        public static Task StartNewEx(this TaskFactory taskFactory, Action action) {
            return s_profiler.StartNew(taskFactory, action);
        }

        public static Task StartNewEx(this TaskFactory taskFactory, Action action, CancellationToken cancellationToken) {
            return s_profiler.StartNew(taskFactory, action, cancellationToken);
        }

        /// <summary>
        /// Only the overloads taking token, options and scheduler together fix the scheduler; the
        /// shorter overloads pass fewer arguments and leave the rest to the matching profiler
        /// member.
        /// </summary>
        public static Task StartNewEx(this TaskFactory taskFactory, Action action, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler) {
            return s_profiler.StartNew(taskFactory, action, cancellationToken, creationOptions, scheduler);
        }

        public static Task StartNewEx(this TaskFactory taskFactory, Action action, TaskCreationOptions creationOptions) {
            return s_profiler.StartNew(taskFactory, action, creationOptions);
        }

        /// <summary>
        /// The state object is forwarded as a separate argument, not bound into the delegate, so
        /// the caller can pass data without capturing variables in a closure.
        /// </summary>
        public static Task StartNewEx(this TaskFactory taskFactory, Action<Object> action, Object state) {
            return s_profiler.StartNew(taskFactory, action, state);
        }

        public static Task StartNewEx(this TaskFactory taskFactory, Action<Object> action, Object state, CancellationToken cancellationToken) {
            return s_profiler.StartNew(taskFactory, action, state, cancellationToken);
        }

        public static Task StartNewEx(this TaskFactory taskFactory, Action<Object> action, Object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler) {
            return s_profiler.StartNew(taskFactory, action, state, cancellationToken, creationOptions, scheduler);
        }

        public static Task StartNewEx(this TaskFactory taskFactory, Action<Object> action, Object state, TaskCreationOptions creationOptions) {
            return s_profiler.StartNew(taskFactory, action, state, creationOptions);
        }

        /// <summary>
        /// Func overloads return Task&lt;TResult&gt; instead of Task, so the caller can await the
        /// function's value; the type argument is passed on explicitly to the profiler's generic
        /// StartNew.
        /// </summary>
        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<TResult> function) {
            return s_profiler.StartNew<TResult>(taskFactory, function);
        }

        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken) {
            return s_profiler.StartNew<TResult>(taskFactory, function, cancellationToken);
        }

        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler) {
            return s_profiler.StartNew<TResult>(taskFactory, function, cancellationToken, creationOptions, scheduler);
        }

        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<TResult> function, TaskCreationOptions creationOptions) {
            return s_profiler.StartNew<TResult>(taskFactory, function, creationOptions);
        }

        /// <summary>
        /// As with the Action&lt;Object&gt; overloads, state travels beside the function and is not
        /// captured by it.
        /// </summary>
        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<Object, TResult> function, Object state) {
            return s_profiler.StartNew<TResult>(taskFactory, function, state);
        }

        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<Object, TResult> function, Object state, CancellationToken cancellationToken) {
            return s_profiler.StartNew<TResult>(taskFactory, function, state, cancellationToken);
        }

        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<Object, TResult> function, Object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler) {
            return s_profiler.StartNew<TResult>(taskFactory, function, state, cancellationToken, creationOptions, scheduler);
        }

        public static Task<TResult> StartNewEx<TResult>(this TaskFactory taskFactory, Func<Object, TResult> function, Object state, TaskCreationOptions creationOptions) {
            return s_profiler.StartNew<TResult>(taskFactory, function, state, creationOptions);
        }
        #endregion

        #region Task - Статические методы

        // https://msdn.microsoft.com/en-us/library/dd270693(v=vs.110).aspx
        public static Task Run(Action action) {
            // These Run overloads are static members of this class, not extensions, so callers
            // write TaskProfiler.Run(...) where they would write Task.Run(...). They do not hide
            // Task.Run; a call left as Task.Run does not go through the profiler.
            return s_profiler.Run(action);
        }

        // https://msdn.microsoft.com/en-us/library/dd321439(v=vs.110).aspx
        public static Task Run(Action action, CancellationToken cancellationToken) {
            return s_profiler.Run(action, cancellationToken);
        }

        // https://msdn.microsoft.com/en-us/library/dd229064(v=vs.110).aspx
        public static Task<TResult> Run<TResult>(Func<TResult> function) {
            // The function's return value reaches the caller through the returned Task<TResult>;
            // TResult is given explicitly to the profiler.
            return s_profiler.Run<TResult>(function);
        }

        // https://msdn.microsoft.com/en-us/library/dd271833(v=vs.110).aspx
        public static Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken cancellationToken) {
            return s_profiler.Run<TResult>(function, cancellationToken);
        }

        // https://msdn.microsoft.com/en-us/library/hh156528(v=vs.110).aspx
        public static Task Run(Func<Task> function) {
            // Takes a function that itself produces a task, for example an async lambda, rather
            // than a delegate that does the work directly; which task comes back is up to the
            // profiler's Run.
            return s_profiler.Run(function);
        }

        // https://msdn.microsoft.com/en-us/library/hh228384(v=vs.110).aspx
        public static Task Run(Func<Task> function, CancellationToken cancellationToken) {
            return s_profiler.Run(function, cancellationToken);
        }

        // https://msdn.microsoft.com/en-us/library/hh195051(v=vs.110).aspx
        public static Task<TResult> Run<TResult>(Func<Task<TResult>> function) {
            // TResult here is the result type of the inner task the function returns, not
            // Task<TResult> itself.
            return s_profiler.Run<TResult>(function);
        }

        // https://msdn.microsoft.com/en-us/library/hh194995(v=vs.110).aspx
        public static Task<TResult> Run<TResult>(Func<Task<TResult>> function, CancellationToken cancellationToken) {
            return s_profiler.Run<TResult>(function, cancellationToken);
        }
        #endregion

        #region Task - ContinueWith
        // ContinueWith - Continues after a task has finished without a value
        public static Task ContinueWithEx(this Task task, Action<Task> continuationAction) {
            // Named ContinueWithEx for the same reason as StartNewEx: Task has ContinueWith
            // instance methods with matching parameters, which would always win over an extension
            // of the same name. The antecedent task is passed first so the profiler gets the task
            // to continue from.
            return s_profiler.ContinueWith(task, continuationAction);
        }

        public static Task ContinueWithEx(this Task task, Action<Task> continuationAction, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith(task, continuationAction, cancellationToken);
        }

        // ReSharper disable TooManyArguments
        public static Task ContinueWithEx(this Task task, Action<Task> continuationAction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            // Token, options and scheduler are all forwarded exactly as given; the shorter
            // overloads below each fix only one or two of them.
            return s_profiler.ContinueWith(task, continuationAction, cancellationToken, continuationOptions, scheduler);
        }
        // ReSharper restore TooManyArguments

        public static Task ContinueWithEx(this Task task, Action<Task> continuationAction, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith(task, continuationAction, continuationOptions);
        }

        public static Task ContinueWithEx(this Task task, Action<Task> continuationAction, TaskScheduler scheduler) {
            return s_profiler.ContinueWith(task, continuationAction, scheduler);
        }

        /// <summary>
        /// The state object is passed as its own argument and arrives as the second parameter of
        /// continuationAction.
        /// </summary>
        public static Task ContinueWithEx(this Task task, Action<Task, Object> continuationAction, Object state) {
            return s_profiler.ContinueWith(task, continuationAction, state);
        }

        public static Task ContinueWithEx(this Task task, Action<Task, Object> continuationAction, Object state, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith(task, continuationAction, state, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task ContinueWithEx(this Task task, Action<Task, Object> continuationAction, Object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith(task, continuationAction, state, cancellationToken, continuationOptions, scheduler);
        }

        public static Task ContinueWithEx(this Task task, Action<Task, Object> continuationAction, Object state, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith(task, continuationAction, state, continuationOptions);
        }

        public static Task ContinueWithEx(this Task task, Action<Task, Object> continuationAction, Object state, TaskScheduler scheduler) {
            return s_profiler.ContinueWith(task, continuationAction, state, scheduler);
        }

        // ContinueWith - Continues after a task has finished with a value
        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, TResult> continuationFuction) {
            // TResult comes from the continuation function, not from the antecedent, which is a
            // plain Task in this group.
            return s_profiler.ContinueWith<TResult>(task, continuationFuction);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, TResult> continuationFuction, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, TResult> continuationFuction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, cancellationToken, continuationOptions, scheduler);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, TResult> continuationFuction, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, continuationOptions);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, TResult> continuationFuction, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, scheduler);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, Object, TResult> continuationFuction, Object state) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, state);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, Object, TResult> continuationFuction, Object state, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, state, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, Object, TResult> continuationFuction, Object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, state, cancellationToken, continuationOptions, scheduler);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, Object, TResult> continuationFuction, Object state, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, state, continuationOptions);
        }

        public static Task<TResult> ContinueWithEx<TResult>(this Task task, Func<Task, Object, TResult> continuationFuction, Object state, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<TResult>(task, continuationFuction, state, scheduler);
        }

        // Task<T> - ContinueWith - Continues after a task has finished without a value
        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>> continuationAction) {
            // These overloads extend Task<T> and give the continuation the typed antecedent, so it
            // can read the antecedent's result without a cast.
            return s_profiler.ContinueWith<T>(task, continuationAction);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>> continuationAction, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith<T>(task, continuationAction, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>> continuationAction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T>(task, continuationAction, cancellationToken, continuationOptions, scheduler);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>> continuationAction, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith<T>(task, continuationAction, continuationOptions);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>> continuationAction, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T>(task, continuationAction, scheduler);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>, Object> continuationAction, Object state) {
            return s_profiler.ContinueWith<T>(task, continuationAction, state);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>, Object> continuationAction, Object state, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith<T>(task, continuationAction, state, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>, Object> continuationAction, Object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T>(task, continuationAction, state, cancellationToken, continuationOptions, scheduler);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>, Object> continuationAction, Object state, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith<T>(task, continuationAction, state, continuationOptions);
        }

        public static Task ContinueWithEx<T>(this Task<T> task, Action<Task<T>, Object> continuationAction, Object state, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T>(task, continuationAction, state, scheduler);
        }

        // ContinueWith - Continues after a task has finished with a value
        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuationFuction) {
            // Two type parameters: T is the antecedent's result type and TResult the
            // continuation's; both are passed explicitly to the profiler.
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuationFuction, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuationFuction, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, cancellationToken, continuationOptions, scheduler);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuationFuction, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, continuationOptions);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuationFuction, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, scheduler);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, Object, TResult> continuationFuction, Object state) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, state);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, Object, TResult> continuationFuction, Object state, CancellationToken cancellationToken) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, state, cancellationToken);
        }

        // ReSharper disable once TooManyArguments
        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, Object, TResult> continuationFuction, Object state, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, state, cancellationToken, continuationOptions, scheduler);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, Object, TResult> continuationFuction, Object state, TaskContinuationOptions continuationOptions) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, state, continuationOptions);
        }

        public static Task<TResult> ContinueWithEx<T, TResult>(this Task<T> task, Func<Task<T>, Object, TResult> continuationFuction, Object state, TaskScheduler scheduler) {
            return s_profiler.ContinueWith<T, TResult>(task, continuationFuction, state, scheduler);
        }
        #endregion

        #region Profile
        /// <summary>
        /// Because this method is async, it returns a new task that completes when the profiler's
        /// task does, and an exception thrown while calling s_profiler.Profile is stored in that
        /// returned task instead of being thrown at the call.
        /// </summary>
        public static async Task Profile(this Task task) {
            await s_profiler.Profile(task);
        }

        /// <summary>
        /// Same as the untyped Profile, but the awaited value of type T is returned to the caller.
        /// </summary>
        public static async Task<T> Profile<T>(this Task<T> task) {
            return await s_profiler.Profile(task);
        }
        #endregion

        #region Awaiter
        /// <summary>
        /// Not async: the profiler's ConfiguredTaskAwaitable is returned directly, so the caller
        /// awaits exactly what the profiler produced.
        /// </summary>
        public static ConfiguredTaskAwaitable ConfigureAwaitEx(this Task task, bool continueOnCapturedContext) {
            return s_profiler.ConfigureAwait(task, continueOnCapturedContext);
        }

        public static ConfiguredTaskAwaitable<T> ConfigureAwaitEx<T>(this Task<T> task, bool continueOnCapturedContext) {
            return s_profiler.ConfigureAwait(task, continueOnCapturedContext);
        }
        #endregion
    }
}
