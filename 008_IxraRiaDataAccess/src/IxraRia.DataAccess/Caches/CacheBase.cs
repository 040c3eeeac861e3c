/*
 * Keeps a versioned entity collection in an encrypted JSON file, loaded in the constructor and
 * written back by Save. Subclasses supply the file path and password, and load and save both lock
 * FileLocker.
 */
using Newtonsoft.Json;
using IxraRia.Common;
using IxraRia.Common.Crypto;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;

namespace IxraRia.DataAccess.Caches;

using System;
using IxraRia.DataAccess.Interfaces;

public abstract class CacheBase<TEntityCollection> : ICacheBase
{
    private static readonly ILogger _logger = LogManager.GetLogger();

    private readonly Debouncer _debouncer = new(TimeProvider.System);

    protected CachedEntities<TEntityCollection> Cache { get; }

    protected object FileLocker { get; } = new();

    protected CacheConfig CacheConfig { get; }

    protected CacheBase(CacheConfig cacheConfig)
    {
        this.CacheConfig = cacheConfig;
        // LoadCache calls the abstract GetFilePath and GetPassword before a derived constructor
        // body runs, so overrides must not rely on state set there.
        this.Cache = LoadCache();
    }

    public void SaveDeferred()
    {
        if (this.CacheConfig.SaveDelay != TimeSpan.Zero)
        {
            // A nonzero delay hands Save to the debouncer; a zero delay saves at once.
            _debouncer.Call(Save, this.CacheConfig.SaveDelay);
        }
        else
        {
            Save();
        }
    }

    public void Save()
    {
        lock (FileLocker)
        {
            var filePath = GetFilePath();
            var password = GetPassword();
            var serialized = JsonConvert.SerializeObject(this.Cache);
            filePath.GetParent().CreateIfMissing();
            UserBoundTextFileEncryptor.Default.EncryptToFile(filePath, serialized, password);
        }
    }

    protected abstract string GetFilePath();

    protected abstract string GetPassword();

    protected CachedEntities<TEntityCollection> LoadCache()
    {
        // Returned when the file is missing, stale or unreadable, so the constructor gets an empty
        // current-version cache instead of an exception.
        var cache = new CachedEntities<TEntityCollection>(this.CacheConfig.CurrentVersion);
        try
        {
            lock (FileLocker)
            {
                var filePath = GetFilePath();
                var password = GetPassword();
                if (!File.Exists(filePath))
                    return cache; // first load after cache creation

                var json = UserBoundTextFileEncryptor.Default.DecryptFromFile(filePath, password);

                var cached = JsonConvert.DeserializeObject<CachedEntities<TEntityCollection>>(json);
                if (cached?.Version == this.CacheConfig.CurrentVersion)
                    return cached;

                // A null or version-mismatched file is deleted, and the empty cache is returned.
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        return cache;
    }
}
