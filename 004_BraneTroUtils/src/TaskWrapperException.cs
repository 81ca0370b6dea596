/*
 * Wraps another exception as its InnerException so it can be rethrown under one sealed type; the
 * single-argument constructor leaves the message empty.
 */
using System;

namespace BraneTro.Utils
{
    /// <summary>
    /// Exception from wrapped task - wrapper for original exception.
    /// </summary>
    public sealed class TaskWrapperException : Exception
    {
        public TaskWrapperException(Exception inner) : base(string.Empty, inner)
        {
        }

        public TaskWrapperException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}
