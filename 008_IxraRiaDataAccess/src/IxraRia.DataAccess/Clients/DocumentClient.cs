/*
 * Wraps the remote document API behind an IDocumentCache and runs cache-changing work through the
 * base class's Locker. Create, move, rename and update calls go to the API, then re-read the
 * affected document with GetDocumentFromApiWithRetry. That re-read reloads the whole parent
 * directory via RetrieveDocumentsAsync and replaces that directory's cache entries. Reads pick
 * cache or API by RequestOptions or a forceUpdate flag, checking the cache under a read lock and
 * again under the write lock before fetching. Deletes and restores drop the affected ids from the
 * cache so later reads of them miss.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net;
using Polly.Retry;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.DataAccess.Api.APIBase;
using static IxraRia.DataAccess.Api.Directories.MoveNodeRequest;
using IxraRia.DataAccess.Api.Documents;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.DataAccess.Tools;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.ApiArgs.Dto;

namespace IxraRia.DataAccess.Clients;

internal class DocumentClient : ClientBase, IDocumentClient
{
    /// <summary>
    /// Per-account document store, looked up by account and id or listed by account and directory;
    /// a directory's entries are replaced whenever that directory is listed from the API.
    /// </summary>
    private readonly IDocumentCache _cache;
    private readonly ILogger _logger = LogManager.GetLogger();

    public DocumentClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper, IDocumentCache cache) : base(
        connectionState, apiCallWrapper)
    {
        _cache = cache;
    }

    /// <summary>
    /// Creates every DTO in one API request, then re-reads each created document from its directory
    /// so callers get the listed version rather than the create response; returns an empty list
    /// when disconnected or when nothing converts.
    /// </summary>
    public async Task<List<Document>> CreateDocuments(CreateDocumentsArgs args, bool notifyClient = false)
    {
        if (!ConnectionState.IsConnected())
            return [];

        // The write lock spans the create call and all follow-up directory fetches, so their cache
        // replacements are not interleaved with other writers.
        using (await Locker.WriteLockAsync())
        {
            var createRequest = GetCreateDocumentsRequest(notifyClient, args.DtoList.ToArray());
            var response = await ApiCallWrapper.ExecuteApiCall(x =>
                x.CreateDocument(args.AccountId, createRequest));
            var createdDocuments = DocumentConverters.ConvertDocumentsResponse(response);
            if (createdDocuments.Count == 0)
                return [];

            var apiDocuments = new List<Document>();
            foreach (var createdDocument in createdDocuments)
            {
                // ParentId.Value throws if a converted document has no parent; a document still
                // missing once the retry policy finishes aborts the whole call, although earlier
                // documents were already created.
                var apiDocument = await GetDocumentFromApiWithRetry(createdDocument.AccountId, createdDocument.ParentId.Value, createdDocument.Id);
                if (apiDocument == null)
                    throw new Exception($"Failed to find created document with id: {createdDocument.Id}.");

                apiDocuments.Add(apiDocument);
            }

            return apiDocuments;
        }
    }

    /// <summary>
    /// Unlike CreateDocuments there is no connection check, and failure throws instead of returning
    /// empty.
    /// </summary>
    public async Task<Document> Create(CreateDocumentArgs args)
    {
        using (await Locker.WriteLockAsync())
        {
            var request = GetCreateDocumentsRequest(false, args.Dto);
            var response = await ApiCallWrapper.ExecuteApiCall(x =>
                x.CreateDocument(args.AccountId, request));
            var createdDocument = response.Documents.FirstOrDefault();
            // Matches a null document or an Id of zero or less, so an empty response or an
            // unassigned id counts as a failed create.
            if (createdDocument is not { Id: > 0 })
                throw new Exception($"Failed to create document. AccountId: {args.AccountId}, Name: '{args.Dto.Name}'.");

            // There be Dragons: We need to get the document from the API after creation to ensure we have the correct parentId
            //                   and to handle any eventual inconsistencies in the response
            var document = await GetDocumentFromApiWithRetry(createdDocument.ClientId, createdDocument.DocDirId, createdDocument.Id);
            return document ?? throw new Exception($"Failed to find created document with id: {createdDocument.Id}.");
        }
    }

    /// <summary>
    /// Auto reads the cache and falls back to the API, Cache never calls the API, ForceUpdate
    /// always calls it and syncs the cache either way, and Cloud calls it directly; a miss in every
    /// mode returns null rather than throwing.
    /// </summary>
    public async Task<Document> GetDocument(long accountId, long parentId, long id,
        RequestOptions options = RequestOptions.Auto)
    {
        switch (options)
        {
            case RequestOptions.Auto:
                using (await Locker.ReadLockAsync())
                {
                    if (TryGetCachedDocument(accountId, parentId, id, out var cachedDocument))
                        return cachedDocument;
                }

                // Rechecks the cache after taking the write lock because another writer may have
                // loaded this directory while this call waited, which avoids a second fetch.
                using (await Locker.WriteLockAsync())
                {
                    if (TryGetCachedDocument(accountId, parentId, id, out var cachedDocument))
                        return cachedDocument;

                    var document = await GetDocumentFromApi(accountId, parentId, id);
                    if (document == null)
                        return null;

                    _cache.AddOrUpdate(document);
                    return document;
                }

            case RequestOptions.Cache:
                using (await Locker.ReadLockAsync())
                {
                    if (TryGetCachedDocument(accountId, parentId, id, out var cachedDocument))
                        return cachedDocument;
                }

                return null;
            case RequestOptions.ForceUpdate:
                using (await Locker.WriteLockAsync())
                {
                    // When the document is not in its directory listing, its cached entry by id is
                    // removed so later Auto or Cache reads miss instead of returning it.
                    var document = await GetDocumentFromApi(accountId, parentId, id);
                    if (document != null)
                        _cache.AddOrUpdate(document);
                    else
                        _cache.RemoveById(accountId, id);

                    return document;
                }
            // Cloud takes no lock, though the fetch still refreshes the directory's cache entries
            // through RetrieveDocumentsAsync.
            case RequestOptions.Cloud:
                return await GetDocumentFromApi(accountId, parentId, id);
            default:
                throw new ArgumentOutOfRangeException(nameof(options), options, null);
        }
    }

    /// <summary>
    /// Returns one directory's documents from the cache, or fetches and caches the full listing
    /// when forceUpdate is set or the cache has nothing for it.
    /// </summary>
    public async Task<List<Document>> GetDocuments(long accountId, long parentId, bool forceUpdate, CancellationToken cancellationToken = default)
    {
        // Read lock -> Get / Write lock

        // Read if not forcing update
        if (!forceUpdate)
        {
            using (await Locker.ReadLockAsync())
            {
                var result = GetCachedDocuments(accountId, parentId);
                // Offline, the cached result is returned even when it is null; online, only a
                // non-null cached list ends the call here.
                if (!ConnectionState.IsConnected() || result != null)
                    return result;
            }
        }

        // The cancellation token reaches this lock wait and the page requests; the read-lock wait
        // above does not take it.
        using (await Locker.WriteLockAsync(cancellationToken))
        {
            // Read if we didn't wait for previous write operation
            if (!forceUpdate)
            {
                var result = GetCachedDocuments(accountId, parentId);
                if (!ConnectionState.IsConnected() || result != null)
                    return result;
            }

            return await RetrieveDocumentsAsync(accountId, parentId, cancellationToken);
        }
    }

    /// <summary>
    /// A null newAccountId keeps the document in its current account, as the accountId fallback in
    /// the re-read shows.
    /// </summary>
    public async Task<Document> Move(long accountId, long id, long? newAccountId, long newParentId)
    {
        using (await Locker.WriteLockAsync())
        {
            await ApiCallWrapper.ExecuteApiCall(api =>
                api.MoveDocument(accountId, id, newAccountId, newParentId));

            // The entry is removed under its old account; the re-read below, made after the lock
            // is released, caches the document again under its new account and parent.
            _cache.RemoveById(accountId, id);
        }

        var document = await GetDocumentFromApiWithRetry(newAccountId ?? accountId, newParentId, id);
        return document ?? throw new Exception($"Cannot find moved document with id '{id}',"
                                               + $" account: {newAccountId ?? accountId}.");
    }

    /// <summary>
    /// Rename and Update call the API without taking Locker; the cache changes only through the
    /// re-read, which refreshes the whole parent directory.
    /// </summary>
    public async Task<Document> Rename(long accountId, long parentId, long id, string newName)
    {
        var response = await ApiCallWrapper.ExecuteApiCall(x => x.RenameDocument(accountId, id, newName));

        // Sometimes API (by mistake) renames a deleted document while receiving a valid document id
        if (response.DeletedAt != null)
        {
            throw new EntityWasDeletedException(
                $"Document was already deleted. AccountId: {accountId}, ParentId: {parentId}, DocumentId: {id}.");
        }

        var document = await GetDocumentFromApiWithRetry(accountId, parentId, id);
        return document ?? throw new Exception($"Cannot find renamed document with id '{id}',"
                                               + $" account: {accountId}.");
    }

    public async Task<Document> Update(long accountId, long parentId, long id, string newName, string newDescription)
    {
        await ApiCallWrapper.ExecuteApiCall(x => x.UpdateDocument(
            accountId,
            id,
            new UpdateDocumentRequest.Args
            {
                Document = new SimpleDocument
                {
                    Name = newName,
                    Description = newDescription
                }
            }));

        var document = await GetDocumentFromApiWithRetry(accountId, parentId, id);
        return document ?? throw new Exception($"Cannot find updated document with id '{id}',"
                                               + $" account: {accountId}.");
    }

    /// <summary>
    /// Attaches an uploaded blob by its signed id; the request carries only BlobSignedId.
    /// </summary>
    public async Task<Document> UpdateBlob(long accountId, long parentId, long id, string blobId)
    {
        // A zero account or document id, or a null blob id, is rejected before any request is
        // sent.
        accountId.ThrowIfArgumentIs(0, nameof(accountId));
        id.ThrowIfArgumentIs(0, nameof(id));
        blobId.ThrowIfArgumentNull(nameof(blobId));

        var updateArgs = new UpdateDocumentRequest.Args
        {
            Document = new SimpleDocument
            {
                BlobSignedId = blobId
            }
        };

        var updateResponseV1 = await ApiCallWrapper.ExecuteApiCall(x => x.UpdateDocument(accountId, id, updateArgs));
        // A differing DocDirId is only logged; the re-read below still looks in the caller's
        // parentId.
        if (updateResponseV1.DocDirId != parentId)
        {
            _logger.Warn("ParentId mismatch after update!",
                accountId, parentId, id, updateResponseV1.DocDirId);
        }

        var document = await GetDocumentFromApiWithRetry(accountId, parentId, id);
        return document ?? throw new Exception($"Cannot find updated document with id '{id}', account: {accountId}.");
    }

    /// <summary>
    /// Writes the file to destinationPath through the API without touching the cache or the lock;
    /// info only appears in the trace logs.
    /// </summary>
    public async Task Download(long accountId, long documentId, string destinationPath, string info)
    {
        _logger.Trace("Downloading..", documentId, info);
        await ApiCallWrapper.ExecuteApiCall(x =>
            x.DownloadDocument(accountId, documentId, destinationPath));
        _logger.Trace("Downloading finished", documentId, info);
    }

    // There is not any check, that this method is in index lock
    public async Task Delete(long accountId, long id)
    {
        using (await Locker.WriteLockAsync())
        {
            // A 404 still clears the cache entry, since the server has no such document, and the
            // exception then reaches the caller; other failures leave the cache untouched.
            try
            {
                await ApiCallWrapper.ExecuteApiCall(x => x.DeleteDocument(accountId, id));
            }
            catch (ServerRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                _cache.RemoveById(accountId, id);
                throw;
            }

            _cache.RemoveById(accountId, id);
        }
    }

    // There is not any check, that this method is in index lock
    public async Task DeleteMany(long accountId, IReadOnlyCollection<long> ids)
    {
        using (await Locker.WriteLockAsync())
        {
            try
            {
                await ApiCallWrapper.ExecuteApiCall(x => x.BatchDeleteDocuments(accountId, ids));
            }
            finally
            {
                // The finally block removes every id from the cache whether the batch call
                // succeeded or threw, so later cached reads of those ids miss.
                foreach (var id in ids)
                    _cache.RemoveById(accountId, id);
            }
        }
    }

    // There is not any check, that this method is in index lock
    public async Task Restore(long accountId, long id)
    {
        using (await Locker.WriteLockAsync())
        {
            await ApiCallWrapper.ExecuteApiCall(x => x.RestoreDocument(accountId, id));
            // The restored document is not re-read; removing any cached entry makes the next Auto
            // read of it go to the API.
            _cache.RemoveById(accountId, id);
        }
    }

    /// <summary>
    /// Fetches documents by id across directories and converts them before taking the write lock,
    /// so only the cache update is serialized; documents without a ParentId are logged and left out
    /// of the cache but still returned.
    /// </summary>
    public async Task<List<Document>> GetDocumentsByIds(IEnumerable<long> documentIds)
    {
        var response = await ApiCallWrapper.ExecuteApiCall(x => x.GetDocumentsByIds(documentIds));
        var documents = DocumentConverters.ConvertV3ResponseToList(response);

        using (await Locker.WriteLockAsync())
        {
            foreach (var document in documents)
            {
                if (!document.ParentId.HasValue)
                    _logger.Error("Documents with unexpected empty parentId detected.", document.AccountId, document.Id);
                else
                    _cache.AddOrUpdate(document);
            }
        }

        return documents;
    }

    /// <summary>
    /// params lets Create pass a single DTO and CreateDocuments an array; each DTO is converted in
    /// order into one request.
    /// </summary>
    private static CreateDocumentsRequest GetCreateDocumentsRequest(bool notifyClient = false,
        params CreateDocumentDto[] documents)
    {
        var convertedDocuments = documents.Select(DocumentConverters.ConvertDocumentDtoToRequest).ToList();
        return new CreateDocumentsRequest
        {
            Documents = convertedDocuments,
            NotifyClient = notifyClient
        };
    }

    private async Task<List<Document>> RetrieveDocumentsAsync(long accountId, long parentId, CancellationToken cancellationToken)
    {
        var documents = await GetDocumentsFromApi(accountId, parentId, cancellationToken);
        // Swaps the directory's cached contents for the fresh list, so documents no longer
        // returned by the API also leave the cache.
        _cache.ReplaceAllInDirectory(accountId, parentId, documents);
        return documents;
    }

    /// <summary>
    /// Pages through the directory 500 at a time until pageNum reaches MetaInfo.TotalPages, always
    /// making at least one request: TotalPages 3 requests pages 1, 2 and 3, while TotalPages 0
    /// stops after page 1.
    /// </summary>
    async Task<List<Document>> GetDocumentsFromApi(long accountId, long parentId, CancellationToken cancellationToken)
    {
        var pageSize = 500;
        var pageNum = 1;
        // Keyed by Id so a document appearing on two pages is kept once, the later copy winning.
        Dictionary<long, Document> result = [];

        while (true)
        {
            var response = await ApiCallWrapper.ExecuteApiCall(x =>
                x.GetDocuments(accountId, parentId, pageSize, pageNum, cancellationToken));
            // MetaInfo is required because TotalPages is the loop's only stop condition.
            if (response.MetaInfo == null)
            {
                throw new Exception($"Unexpected empty 'MetaInfo' in response from "
                                    + $"GetDocuments(accountId: {accountId}, parentId: {parentId}, pageSize: {pageSize},  pageNum: {pageNum}).");
            }

            var documents = DocumentConverters.ConvertV3ResponseToList(response);
            foreach (var doc in documents)
                result[doc.Id] = doc;

            if (pageNum >= response.MetaInfo.TotalPages)
                break;

            pageNum++;
        }

        return result.Values.ToList();
    }

    private async Task<Document> GetDocumentFromApiWithRetry(long accountId, long parentDirectoryId, long documentId)
    {
        // A fresh policy is built per call and wraps the full directory fetch, so each attempt
        // relists and recaches the directory.
        var retryPolicy = RetryPolicyHelper.CreateDocumentFetchRetryPolicy();
        return await retryPolicy.ExecuteAsync(async () => await GetDocumentFromApi(accountId, parentDirectoryId, documentId));
    }

    /// <summary>
    /// Finds one document by listing its whole parent directory and picking the id, so a wrong
    /// parentDirectoryId yields null, and the directory's cache entries are replaced as a side
    /// effect.
    /// </summary>
    async Task<Document> GetDocumentFromApi(long accountId, long parentDirectoryId, long id)
    {
        _logger.Trace($"Retrieving document: id = {id}, accountId = {accountId}, directoryId = {parentDirectoryId}");
        var documents = await RetrieveDocumentsAsync(accountId, parentDirectoryId, CancellationToken.None);
        return documents.FirstOrDefault(x => x.Id == id);
    }

    bool TryGetCachedDocument(long accountId, long parentDirectoryId, long documentId,
        [NotNullWhen(true)] out Document document)
    {
        var cachedAccountDocument = _cache.GetById(accountId, documentId);
        // A cached document counts only if its ParentId equals the requested directory; one cached
        // under another directory is a miss, which sends Auto to the API.
        if (cachedAccountDocument?.ParentId == parentDirectoryId)
        {
            document = cachedAccountDocument;
            return true;
        }

        document = null;
        return false;
    }

    List<Document> GetCachedDocuments(long accountId, long parentId)
    {
        // Returns a copy of the cached listing, or null when the cache returns null, which
        // GetDocuments treats as a miss.
        return _cache.GetAllInDirectory(accountId, parentId)?.ToList();
    }
}
