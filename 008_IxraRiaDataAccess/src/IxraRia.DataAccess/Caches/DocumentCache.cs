/*
 * Document-only counterpart of DirectoryCache, with its own FileNodesCache in the Document cache
 * file under scheme version 7 and a five-second save delay. Results are filtered with
 * OfType<Document> or cast, and the parent directory id is never null here.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.DataAccess.Caches;

namespace IxraRia.DataAccess.Caches;

using System.Collections.Generic;
using System.Linq;

public class DocumentCache : IDocumentCache
{
    /// <summary>
    /// Changing this value discards files saved under the previous version on the next load.
    /// </summary>
    private const int CacheDataSchemeVersion = 7;

    private readonly FileNodesCache _cache;

    public DocumentCache(string targetFolderPath, string firmName, long userId)
    {
        _cache = new FileNodesCache(new CacheConfig(targetFolderPath, firmName, userId, "Document", CacheDataSchemeVersion, TimeSpan.FromSeconds(5)));
    }

    public IEnumerable<Document>? GetAllInDirectory(long accountId, long parentDirectoryId)
    {
        return _cache.Get(accountId, parentDirectoryId)?.OfType<Document>();
    }

    public Document? GetById(long accountId, long documentId)
    {
        IFile? cachedNode = _cache.GetDocument(accountId, documentId);
        return cachedNode as Document;
    }

    public void AddOrUpdate(Document document)
    {
        _cache.AddOrUpdate(document);
    }

    public void RemoveById(long accountId, long documentId)
    {
        // Removal needs the node itself, so the id is resolved first; an id that is not cached is
        // ignored.
        IFile? cached = _cache.GetDocument(accountId, documentId);
        if (cached == null) return;
        _cache.Remove(cached);
    }

    public void ReplaceAllInDirectory(long accountId, long parentDirectoryId, IEnumerable<Document> documents)
    {
        _cache.Replace(accountId, parentDirectoryId, documents);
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
