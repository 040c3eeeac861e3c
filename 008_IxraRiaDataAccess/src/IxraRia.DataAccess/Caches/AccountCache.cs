/*
 * Wraps a generic Cache<Account> set up as the "Account" cache, with schema version 6 and a
 * five-second save delay, and scoped by target folder, firm name and user id. Single-item add and
 * remove calls are wrapped into one-element arrays for the batch-based cache. The cache's batch
 * change event is re-raised through this class's own ItemsAddedOrUpdated event.
 */
using System;
using System.Collections.Generic;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;

namespace IxraRia.DataAccess.Caches
{
    public class AccountCache : IAccountCache, IDisposable
    {
        /// <summary>
        /// Passed to the cache config as CurrentVersion, next to the cache name "Account".
        /// </summary>
        private const int CacheDataSchemeVersion = 6;

        private readonly Cache<Account> _cache;

        public AccountCache(string targetFolderPath, string firmName, long userId)
        {
            var cacheConfig = new Caches.CacheConfig(
                targetFolderPath,                                
                firmName,
                userId,
                CacheName: "Account",
                CurrentVersion: CacheDataSchemeVersion,
                SaveDelay: TimeSpan.FromSeconds(5));

            _cache = new Cache<Account>(cacheConfig);

            // Subscribed once here and removed in Dispose, which only detaches this forwarding
            // handler.
            _cache.ItemsAddedOrUpdated += OnItemsAddedOrUpdated;
        }

        public event Action<Account[]>? ItemsAddedOrUpdated;

        public void Dispose()
        {
            _cache.ItemsAddedOrUpdated -= OnItemsAddedOrUpdated;
        }

        public IEnumerable<Account> GetAll()
        {
            return _cache.GetAll();
        }

        public Account? Get(long accountId)
        {
            return _cache.Get(accountId);
        }

        public void AddOrUpdate(Account account)
        {
            _cache.AddOrUpdate([account]);
        }

        public void Remove(long accountId)
        {
            _cache.Remove([accountId]);
        }

        public void Clear()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Passes the same array on to subscribers, and does nothing when there are none.
        /// </summary>
        private void OnItemsAddedOrUpdated(Account[] accounts)
        {
            ItemsAddedOrUpdated?.Invoke(accounts);
        }
    }
}
