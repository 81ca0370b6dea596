/*
 * Wraps a HashSet<T> in a reader-writer lock: Contains and Count can run on several threads at
 * once, while Add, Remove and Clear get exclusive access. Each member enters the lock inside try
 * and, in finally, exits only if the flag shows the lock is held. So a failed Enter is never
 * followed by an Exit that would throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BraneTro.Utils.Collections {
    public class ConcurrentHashSet<T> : IDisposable {
        /// <summary>
        /// SupportsRecursion lets a thread that already holds the lock enter it again instead of
        /// getting a LockRecursionException.
        /// </summary>
        readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        readonly HashSet<T> m_hashSet = new HashSet<T>();

        public Boolean Add(T item) {
            try {
                m_lock.EnterWriteLock();
                return m_hashSet.Add(item);
            } finally {
                if (m_lock.IsWriteLockHeld) m_lock.ExitWriteLock();
            }
        }

        public void Clear() {
            try {
                m_lock.EnterWriteLock();
                m_hashSet.Clear();
            } finally {
                if (m_lock.IsWriteLockHeld) m_lock.ExitWriteLock();
            }
        }

        public Boolean Contains(T item) {
            try {
                m_lock.EnterReadLock();
                return m_hashSet.Contains(item);
            } finally {
                if (m_lock.IsReadLockHeld) m_lock.ExitReadLock();
            }
        }

        public Boolean Remove(T item) {
            try {
                m_lock.EnterWriteLock();
                return m_hashSet.Remove(item);
            } finally {
                if (m_lock.IsWriteLockHeld) m_lock.ExitWriteLock();
            }
        }

        public Int32 Count {
            get {
                try {
                    m_lock.EnterReadLock();

                    return m_hashSet.Count;
                } finally {
                    if (m_lock.IsReadLockHeld) m_lock.ExitReadLock();
                }
            }
        }

        public void Dispose() {
            // After this the lock cannot be entered again, so the other members then throw
            // ObjectDisposedException.
            m_lock?.Dispose();
        }
    }
}
