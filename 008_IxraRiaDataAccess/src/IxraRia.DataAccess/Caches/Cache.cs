/*
 * Keeps entities in a dictionary keyed by Id and stores it through CacheBase; every read and write
 * holds FileLocker, and every write schedules a save through SaveDeferred.
 */
using IxraRia.Core.Domain.Entities.Base;

namespace IxraRia.DataAccess.Caches;

using System.Collections.Generic;
using System.Linq;

public class Cache<TEntity>(CacheConfig cacheConfig)
    : CacheBase<Dictionary<long, TEntity>>(cacheConfig), IxraRia.DataAccess.Interfaces.ICache<TEntity>
    where TEntity : IHasId
{
    /// <summary>
    /// GetPassword returns this, so each entity type's file gets its own password for
    /// TextFileEncryptor.
    /// </summary>
    private static readonly string EntityTypeName = typeof(TEntity).Name;

    /// <summary>
    /// TEntity[] - added items or updated items
    /// </summary>
    public event Action<TEntity[]>? ItemsAddedOrUpdated;

    /// <summary>
    /// Returns a list copied under the lock, so callers can enumerate it while other threads write;
    /// null until something is loaded or added.
    /// </summary>
    public IEnumerable<TEntity>? GetAll()
    {
        lock (FileLocker)
        {
            return this.Cache.Entities?.Values.ToList();
        }
    }

    public TEntity? Get(long id)
    {
        lock (FileLocker)
        {
            if (this.Cache.Entities == null) return default;

            return this.Cache.Entities.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Add or replace entities
    /// </summary>
    public void AddOrUpdate(params TEntity[] entities)
    {
        lock (FileLocker)
        {
            this.Cache.Entities ??= [];
            // Later entities with the same Id overwrite earlier ones: passing Ids 5 and 5 keeps
            // the second.
            foreach (var entity in entities)
                this.Cache.Entities[entity.Id] = entity;
            SaveDeferred();
        }

        // Raised after the lock is released, so handlers do not run while holding FileLocker; they
        // receive the array as passed, duplicates included.
        ItemsAddedOrUpdated?.Invoke(entities);
    }

    public void Remove(params long[] ids)
    {
        lock (FileLocker)
        {
            foreach (var d in ids)
                this.Cache.Entities?.Remove(d);

            SaveDeferred();
        }
    }

    public void Clear()
    {
        lock (FileLocker)
        {
            this.Cache.Entities?.Clear();
            string filePath = GetFilePath();
            if (File.Exists(filePath)) File.Delete(filePath);
        }
    }

    protected override string GetFilePath()
        => this.CacheConfig.CachePath;

    protected override string GetPassword() => EntityTypeName;
}
