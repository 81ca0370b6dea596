/*
 * Tracks which keys are being loaded so concurrent callers don't load the same key twice. A loader
 * calls SetStarted before its work and SetCompleted after it, and SetCompleted wakes threads
 * blocked in CheckExistsAndWait. All members except Count lock the key set. WithLock runs caller
 * code under that same lock, so a check and SetStarted can happen as one step.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;

namespace BraneTro.Utils
{
    public sealed class ParallelCalculationHelper<T>
    {
        [CanBeNull]
        private readonly IAttachedDisposable m_parent;

        private readonly HashSet<T> m_loadingKeys = new HashSet<T>();

        public ParallelCalculationHelper([CanBeNull] IAttachedDisposable parent = null)
        {
            m_parent = parent;
        }

        public void WithLock(Action action)
        {
            lock (m_loadingKeys)
            {
                action();
            }
        }

        public TRes WithLock<TRes>(Func<TRes> action)
        {
            lock (m_loadingKeys)
            {
                return action();
            }
        }

        /// <summary>
        /// Returns false at once when the key isn't loading; otherwise waits until it completes or
        /// the parent starts disposing, then returns true. Monitor.Wait releases the lock while
        /// waiting, and the 50 ms timeout rechecks IsDisposing and picks up keys removed by Clear,
        /// which doesn't pulse.
        /// </summary>
        public bool CheckExistsAndWait(T key)
        {
            lock (m_loadingKeys)
            {
                if (m_loadingKeys.Contains(key))
                {
                    while (m_loadingKeys.Contains(key))
                    {
                        if (IsDisposing)
                            return true;

                        Monitor.Wait(m_loadingKeys, 50);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null parent means this is never true.
        /// </summary>
        public bool IsDisposing => m_parent != null && m_parent.IsDisposedOrDisposing;

        public bool CheckExists(T key)
        {
            lock (m_loadingKeys)
            {
                return m_loadingKeys.Contains(key);
            }
        }

        public void SetStarted(T key)
        {
            lock (m_loadingKeys)
            {
                System.Diagnostics.Contracts.Contract.Assert(!m_loadingKeys.Contains(key));
                m_loadingKeys.Add(key);
            }
        }

        public void SetCompleted(T key)
        {
            lock (m_loadingKeys)
            {
                m_loadingKeys.Remove(key);
                Monitor.PulseAll(m_loadingKeys);
            }
        }

        public void Clear()
        {
            lock (m_loadingKeys)
            {
                m_loadingKeys.Clear();
            }
        }

        public int Count => m_loadingKeys.Count;
    }
}
