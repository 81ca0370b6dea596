/*
 * Runs a delegate while holding the read or the write lock of a ReaderWriterLockSlim; the lock is
 * released when the delegate returns or throws.
 */
using System;
using System.Threading;

namespace BraneTro.Utils
{
    public static class LockExtensions
    {
        public static TResult InvokeOnReadLock<TResult>(this ReaderWriterLockSlim rwLock, Func<TResult> func)
        {
            rwLock.EnterReadLock();
            try
            {
                return func();
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        public static void InvokeOnWriteLock(this ReaderWriterLockSlim rwLock, Action action)
        {
            rwLock.InvokeOnWriteLock(() =>
            {
                action();
                return true;
            });
        }

        public static TResult InvokeOnWriteLock<TResult>(this ReaderWriterLockSlim rwLock, Func<TResult> func)
        {
            rwLock.EnterWriteLock();
            try
            {
                return func();
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }
    }
}
