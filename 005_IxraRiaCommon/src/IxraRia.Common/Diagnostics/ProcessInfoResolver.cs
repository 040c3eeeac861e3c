/*
 * Maps process ids to names and caches each answer, including a null for a failed lookup, for 60
 * seconds. GetProcessName checks the cache, resolves on a miss, evicts when the cache holds 1024
 * or more entries, then stores the result. Eviction first removes expired entries and, if the
 * cache is still full, trims it to half its capacity.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using IxraRia.Common.Logging;

namespace IxraRia.Common.Diagnostics
{
    public class ProcessInfoResolver : IProcessInfoResolver
    {
        private const int CacheCapacity = 1024;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

        private readonly record struct CacheEntry(string? Name, DateTime ExpiresAtUtc);

        private readonly ConcurrentDictionary<int, CacheEntry> _cache = new();
        private readonly ILogger _logger = LogManager.GetLogger();

        public string? GetProcessName(int processId)
        {
            // Non-positive ids return null and are never cached.
            if (processId <= 0)
                return null;

            var now = DateTime.UtcNow;

            // Null names are served from the cache too, so an id with no process is not queried
            // again within the TTL.
            if (_cache.TryGetValue(processId, out var entry) && entry.ExpiresAtUtc > now)
                return entry.Name;

            var name = ResolveName(processId);

            if (_cache.Count >= CacheCapacity)
                Evict(now);

            _cache[processId] = new CacheEntry(name, now + CacheTtl);

            return name;
        }

        private void Evict(DateTime nowUtc)
        {
            foreach (var kvp in _cache)
            {
                if (kvp.Value.ExpiresAtUtc <= nowUtc)
                    _cache.TryRemove(kvp.Key, out _);
            }

            if (_cache.Count < CacheCapacity)
                return;

            // Only reached when the cache is still full of unexpired entries.
            // Drops entries down to half the capacity, oldest expiration first,
            // as an approximation of LRU.
            var dropCount = _cache.Count - (CacheCapacity / 2);

            var victims = _cache
                .OrderBy(kvp => kvp.Value.ExpiresAtUtc)
                .Take(dropCount)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var pid in victims)
                _cache.TryRemove(pid, out _);
        }

        private string? ResolveName(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);

                return process.ProcessName;
            }
            catch (ArgumentException)
            {
                // No process with this ID: already exited or never lived
                return null;
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to resolve process name", new { processId, ex.Message });

                return null;
            }
        }
    }
}
