/*
 * Runs queued actions one after another on a single named background worker that the shared
 * Instance starts in its private constructor. InvokeAsync appends to a locked list and signals an
 * auto-reset event. The worker then wakes, takes the whole list under the lock and runs that
 * snapshot in the order the actions were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BraneTro.Utils.Profiling;

namespace BraneTro.Utils
{
    public sealed class ThreadingExecutionContext : IExecutionContext
    {
        public static readonly ThreadingExecutionContext Instance = new ThreadingExecutionContext();
        private readonly AutoResetEvent m_eventWaitHandle = new AutoResetEvent(false);
        private readonly IList<Action> m_actions = new List<Action>();

        private ThreadingExecutionContext()
        {
            var thread = ThreadProfiler.Create(ProcessActions);
            thread.IsBackground = true;
            thread.Name = "ThreadingExecutionContext";
            thread.Start();
        }

        public bool CheckAccess()
        {
            // Reports true from every thread, so callers never need to marshal onto the worker.
            return true;
        }

        public void InvokeAsync(Action action)
        {
            lock (m_actions)
            {
                m_actions.Add(action);
            }
            m_eventWaitHandle.Set();
        }

        private void ProcessActions()
        {
            while (true)
            {
                m_eventWaitHandle.WaitOne(Timeout.Infinite);
                IList<Action> actions;
                lock (m_actions)
                {
                    // Several InvokeAsync calls made before the worker wakes set the auto-reset
                    // event only once, so the whole list is taken here. The actions run after the
                    // lock is released, which lets an action call InvokeAsync itself without
                    // blocking.
                    actions = m_actions.ToArray();
                    m_actions.Clear();
                }
                actions.ForEach(item => item.Invoke());
            }
        }
    }
}
