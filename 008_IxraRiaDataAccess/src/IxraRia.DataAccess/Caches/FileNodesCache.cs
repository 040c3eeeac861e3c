/*
 * Wraps a FileNodesCollection of file nodes looked up by account, parent and id, and stores it
 * through CacheBase. Each method holds FileLocker for its whole body; reads return null while
 * nothing is loaded or added, and the collection is created on the first AddOrUpdate or Replace.
 * Changes schedule a save through SaveDeferred, except ResetDirectory, which schedules none, and
 * Drop, which saves only when something was removed.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Caches;

public class FileNodesCache : CacheBase<FileNodesCollection>, IFileNodesCache
{
    public FileNodesCache(CacheConfig cacheConfig) : base(cacheConfig)
    {
    }

    public IEnumerable<IFile>? Get(long accountId, long? parentId)
    {
        lock (FileLocker)
        {
            // ToList copies the nodes under the lock, so callers can enumerate them after it is
            // released.
            return this.Cache.Entities?.Get(accountId, parentId)?.ToList();
        }
    }

    public IFile? Get(long accountId, long? parentId, long id)
    {
        lock (FileLocker)
        {
            return this.Cache.Entities?.Get(accountId, parentId, id);
        }
    }

    public IFile? GetDirectory(long accountId, long id)
    {
        lock (FileLocker)
        {
            return this.Cache.Entities?.GetDirectory(accountId, id);
        }
    }
    
    public IFile? GetDocument(long accountId, long id)
    {
        lock (FileLocker)
        {
            return this.Cache.Entities?.GetDocument(accountId, id);
        }
    }

    public void AddOrUpdate(params IFile[] cloudNodes)
    {
        lock (FileLocker)
        {
            this.Cache.Entities ??= new FileNodesCollection();
            foreach (var node in cloudNodes)
                this.Cache.Entities.AddOrUpdate(node);
            SaveDeferred();
        }
    }

    public void Remove(params IFile[] nodes)
    {
        lock (FileLocker)
        {
            this.Cache.Entities?.Remove(nodes);
            SaveDeferred();
        }
    }

    public void Replace(long accountId, long? parentId, IEnumerable<IFile> newNodes)
    {
        lock (FileLocker)
        {
            this.Cache.Entities ??= new FileNodesCollection();
            // The new child set for the parent is applied in one locked step, so readers of this
            // cache never see it half done.
            this.Cache.Entities.Replace(accountId, parentId, newNodes);
            SaveDeferred();
        }
    }
    
    public void Clear()
    {
        lock (FileLocker)
        {
            this.Cache.Entities?.Clear();
            string filePath = GetFilePath();
            // Deleting the file makes the next LoadCache start empty instead of reloading old
            // nodes.
            if (File.Exists(filePath)) File.Delete(filePath);
        }
    }

    public bool TryGet(long accountId, long parentId, long id, [NotNullWhen(true)] out IFile? node)
    {
        lock (FileLocker)
        {
            node = this.Cache.Entities?.Get(accountId, parentId, id);
            return node != null;
        }
    }

    public void Drop(long accountId)
    {
        lock (FileLocker)
        {
            // Saves only when RemoveAccount reports that the account was present, so an unknown
            // account causes no write.
            if (this.Cache.Entities?.RemoveAccount(accountId) == true)
                SaveDeferred();
        }
    }

    public void ResetDirectory(long accountId, long? directoryId)
    {
        lock (FileLocker)
        {
            this.Cache.Entities?.ResetDirectoryContent(accountId, directoryId);
        }
    }

    protected override string GetFilePath()
        => this.CacheConfig.CachePath;

    /// <summary>
    /// Fixed password shared by every FileNodesCache, so the document and directory files use the
    /// same one.
    /// </summary>
    protected override string GetPassword() => "FileNodesCollection";
}
