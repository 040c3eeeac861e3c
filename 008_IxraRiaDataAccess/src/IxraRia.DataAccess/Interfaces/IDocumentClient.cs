/*
 * Declares document operations scoped by account and parent directory: listing, single and batch
 * creation, moving, renaming, updating metadata or the blob, downloading to a local path,
 * deleting, restoring, and lookup by id.
 */
using IxraRia.DataAccess.Clients;
using IxraRia.Core.Domain.Entities;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.DataAccess.Interfaces;

public interface IDocumentClient
{
    Task<List<Document>> GetDocuments(long accountId, long parentId, bool forceUpdate = false, CancellationToken cancellationToken = default);
    Task<Document> Create(CreateDocumentArgs args);
    Task<List<Document>> CreateDocuments(CreateDocumentsArgs args, bool notifyClient = false);
    Task<Document> Move(long accountId, long id, long? newAccountId, long newParentId);
    Task<Document> Rename(long accountId, long parentId, long id, string newName);
    Task Download(long accountId, long documentId, string destinationPath, string info);
    Task Delete(long accountId, long id);
    /// <summary>
    /// DeleteMany takes a read-only collection of ids within one account, whereas GetDocumentsByIds
    /// takes ids with no account at all.
    /// </summary>
    Task DeleteMany(long accountId, IReadOnlyCollection<long> ids);
    Task Restore(long accountId, long id);
    Task<Document> Update(long accountId, long parentId, long id, string newName, string newDescription);
    Task<Document> UpdateBlob(long accountId, long parentId, long id, string blobId);
    /// <summary>
    /// GetDocument alone takes RequestOptions, defaulting to Auto, instead of the forceUpdate flag
    /// that GetDocuments takes.
    /// </summary>
    Task<Document> GetDocument(long accountId, long parentId, long id, RequestOptions options = RequestOptions.Auto);
    Task<List<Document>> GetDocumentsByIds(IEnumerable<long> documentIds);
}
