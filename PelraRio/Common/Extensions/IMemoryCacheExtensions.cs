/*
 * Caches one connection string per location id in an IMemoryCache under the key
 * "ConnectionString:" plus the id. The setter stores it for DefaultExpireMin minutes from the time
 * of the call. After that the getter returns null until the string is set again.
 */
using Microsoft.Extensions.Caching.Memory;

namespace PelraRio.Common.Extensions
{
    public static class IMemoryCacheExtensions
    {
        /// <summary>
        /// This is read at each SetConnectionString call, so a change affects only entries set
        /// afterwards; entries already cached keep their expiry.
        /// </summary>
        public static int DefaultExpireMin = 15;
        private const string ConnectionStringPrefix = "ConnectionString";

        /// <summary>
        /// The cached connection string of the location, or null when none is cached.
        /// </summary>
        public static string GetConnectionString(this IMemoryCache self, int locationId)
        {
            string connectionString;
            if (self.TryGetValue($"{ConnectionStringPrefix}:{locationId}", out connectionString))
            {
                return connectionString;
            }
            return null;
        }

        public static void SetConnectionString(this IMemoryCache self, int locationId, string connectionString)
        {
            MemoryCacheEntryOptions cacheOptions = new MemoryCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultExpireMin) };
            self.Set($"{ConnectionStringPrefix}:{locationId}", connectionString, cacheOptions);
        }
    }
}
