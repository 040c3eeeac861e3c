/*
 * Directory-only view over its own FileNodesCache, stored in the Directory cache file under scheme
 * version 8 with a five-second save delay. Reads filter the node collection with OfType<Directory>
 * or cast the looked-up node, so nodes of other types yield nothing.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Caches;

namespace IxraRia.DataAccess.Caches;

using System.Collections.Generic;
using System.Linq;
using Directory = IxraRia.Core.Domain.Entities.Directory;

public class DirectoryCache : IDirectoryCache
{
    /// <summary>
    /// Changing this value makes LoadCache delete any file written under the old value.
    /// </summary>
    private const int CacheDataSchemeVersion = 8;

    private readonly FileNodesCache _cache;

    public DirectoryCache(string targetFolderPath, string firmName, long userId)
    {
        _cache = new FileNodesCache(new CacheConfig(targetFolderPath, firmName, userId, "Directory", CacheDataSchemeVersion, TimeSpan.FromSeconds(5)));
    }

    public IEnumerable<Directory> GetAllInDirectory(long accountId, long? parentDirectoryId)
    {
        return _cache.Get(accountId, parentDirectoryId)?.OfType<Directory>();
    }

    public Directory? GetById(long accountId, long directoryId)
    {
        var cachedNode = _cache.GetDirectory(accountId, directoryId);
        return cachedNode as Directory;
    }

    public void AddOrUpdate(Directory directory)
    {
        _cache.AddOrUpdate(directory);
    }

    public void RemoveById(long accountId, long directoryId)
    {
        // Looks the node up first because FileNodesCache.Remove takes nodes rather than ids; an
        // unknown id does nothing.
        var cached = _cache.GetDirectory(accountId, directoryId);
        if (cached == null) return;
        _cache.Remove(cached);
    }

    public void ReplaceAllInDirectory(long accountId, long? parentDirectoryId, IEnumerable<Directory> childDirectories)
    {
        _cache.Replace(accountId, parentDirectoryId, childDirectories);
    }

    public void RemoveAllInDirectory(long accountId, long directoryId)
    {
        // Clears the directory's contents in memory only; ResetDirectory schedules no save.
        _cache.ResetDirectory(accountId, directoryId);    
    }

    public void DropAccount(long accountId)
    {
        _cache.Drop(accountId);
    }

    public void Clear()
    {
        _cache.Clear();
    }
}
