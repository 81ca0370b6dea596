using System;
using System.Diagnostics;
using System.Threading;

namespace BraneTro.Tests
{
    /// <summary>
    /// Polls a condition of work done on other threads, with a bounded wait.
    /// </summary>
    internal static class Wait
    {
        /// <summary>
        /// True as soon as the condition holds; false once ms have passed without it.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
