/*
 * Forces a full collection once the managed heap passes 1200 MiB, but only if more than 60 seconds
 * have passed since the last forced collection or since type initialization. It returns true only
 * when AppUtils.Is64BitApp is false and that gap is at most secondsToLowMemoryAlert.
 */
using System;

namespace BraneTro.Utils
{
    public static class MemoryUtils
    {
        private static DateTime s_lastGCTime = DateTime.Now;
        private const UInt64 MaxBytesForGC = 1024UL * 1024UL * 1200UL;

        public static bool CheckGC(double secondsToLowMemoryAlert = 100.0)
        {
            var result = false;

            var time = DateTime.Now;

            if ((UInt64)GC.GetTotalMemory(false) > MaxBytesForGC && (time - s_lastGCTime).TotalSeconds > 60)
            {
                result = !AppUtils.Is64BitApp && (time - s_lastGCTime).TotalSeconds <= secondsToLowMemoryAlert;
                s_lastGCTime = time;
                GC.Collect();
            }

            return result;
        }
    }
}
