/*
 * Tells library code that it runs under a test of history storage: some paths then rethrow
 * instead of swallowing errors, or skip writing caches.
 */
namespace BraneTro.Utils
{
    public static class TestHistoryStorage
    {
        public static bool IsTesting { get; set; }
    }
}
