/*
 * Deletes documents on the server through the document client and removes the matching nodes from
 * the local file tree, mapping each outcome to a delete result. Multi-document deletes drop
 * duplicate ids and send them in batches of up to DeleteBatchSize. When a batch is refused with
 * Forbidden or another 4xx status, its ids are retried one by one; any other batch failure marks
 * the whole batch Failed. Single deletes look the tree node up before the server call and remove
 * it only after a success or a 404.
 */
using System.Net;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services;

public sealed class DriveEntryActionsService : IDriveEntryActionsService
{
    /// <summary>
    /// Example: 250 distinct ids go out as batches of 100, 100 and 50.
    /// </summary>
    internal const int DeleteBatchSize = 100;

    private readonly IFileTree _fileTree;
    private readonly IDocumentClient _documentClient;
    private readonly ILogger _logger = LogManager.GetLogger();

    public DriveEntryActionsService(IFileTree fileTree, IDocumentClient documentClient)
    {
        _fileTree = fileTree;
        _documentClient = documentClient;
    }

    public Task<DriveEntryDeleteResult> DeleteDocument(long accountId, long directoryId, long documentId)
        => DeleteOneAsync(accountId, directoryId, documentId);

    public async Task<IReadOnlyDictionary<long, DriveEntryDeleteResult>> DeleteDocumentsAsync(
        long accountId, IReadOnlyCollection<long> documentIds)
    {
        // Every path in DeleteBatchAsync writes a result for each id in its batch, so each
        // distinct input id gets exactly one entry; an empty input gives an empty dictionary.
        var results = new Dictionary<long, DriveEntryDeleteResult>();
        // Batches are awaited one after another, so results is never written concurrently.
        foreach (var batch in documentIds.Distinct().Chunk(DeleteBatchSize))
            await DeleteBatchAsync(accountId, batch, results);

        return results;
    }

    // Forbidden or any 4xx response means the backend refused the request
    private static bool IsRefusedByBackend(Exception exception)
        => exception is ForbiddenException
           || (exception is ServerRequestException { StatusCode: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError });

    /// <summary>
    /// Only 400 counts as malformed; DeleteOneAsync tests it after the 404 filter, so each status
    /// maps to a single result.
    /// </summary>
    private static bool IsMalformedRequest(Exception exception)
        => exception is ServerRequestException { StatusCode: HttpStatusCode.BadRequest };

    private async Task DeleteBatchAsync(
        long accountId, long[] documentIds, Dictionary<long, DriveEntryDeleteResult> results)
    {
        try
        {
            await _documentClient.DeleteMany(accountId, documentIds);
        }
        catch (Exception ex) when (IsRefusedByBackend(ex))
        {
            // The backend refused the batch outright (Forbidden or another 4xx) — retry the same ids
            // one by one so a single protected member can't fail the whole selection.
            _logger.Warn(ex, "Batch delete refused, deleting one by one", accountId, documentIds.Length);

            // The fallback passes no directory id; each id gets its own result, such as Protected
            // for a ForbiddenException or NotFound for a 404.
            foreach (var documentId in documentIds)
                results[documentId] = await DeleteOneAsync(accountId, null, documentId);
            return;
        }
        catch (Exception ex)
        {
            // Failures that are not refusals, such as a 5xx ServerRequestException, are not
            // retried; the whole batch is reported Failed.
            _logger.Warn(ex, "Batch delete failed", accountId, documentIds.Length);
            foreach (var documentId in documentIds)
                results[documentId] = DriveEntryDeleteResult.Failed;
            return;
        }

        // The batch was accepted as a whole — report every member deleted even if tidying the
        // local tree afterwards fails (otherwise the UI copy would contradict the server).
        foreach (var documentId in documentIds)
        {
            results[documentId] = DriveEntryDeleteResult.Deleted;
            // The result is set before the tree removal, and that removal catches its own errors,
            // so a tree failure cannot change the Deleted result.
            RemoveFromTreeAfterBatch(accountId, documentId);
        }
    }

    private void RemoveFromTreeAfterBatch(long accountId, long documentId)
    {
        try
        {
            // The return value is ignored; the out value is passed on as is, and
            // RemoveFromTreeIfHeld does nothing when it is null.
            _fileTree.TryGetDocument(documentId, out var document);
            RemoveFromTreeIfHeld(document, TrashReason.DeletedLocally);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed so the loop in DeleteBatchAsync goes on with
            // the remaining batch members.
            _logger.Error(ex, "Failed to remove a batch-deleted document from the tree", accountId, documentId);
        }
    }

    private async Task<DriveEntryDeleteResult> DeleteOneAsync(long accountId, long? directoryId, long documentId)
    {
        // Declared outside the try so the 404 handler can still remove the node captured before
        // the call.
        IDocumentNode? document = null;
        try
        {
            // Capture the document before the server call: afterwards the local node may be gone.
            _fileTree.TryGetDocument(documentId, out document);
            await _documentClient.Delete(accountId, documentId);
            RemoveFromTreeIfHeld(document, TrashReason.DeletedLocally);
            return DriveEntryDeleteResult.Deleted;
        }
        catch (ForbiddenException ex)
        {
            _logger.Warn(ex, "Delete refused: document is protected", accountId, documentId);
            // Forbidden maps to Protected; a ServerRequestException with any other status besides
            // 404 and 400, such as 409, falls through to the generic handler as Failed.
            return DriveEntryDeleteResult.Protected;
        }
        catch (ServerRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Info("Delete: the document was already deleted", accountId, documentId);
            // A 404 still clears the local node, because the server no longer has the document.
            RemoveFromTreeIfHeld(document, TrashReason.DeletedLocally);
            return DriveEntryDeleteResult.NotFound;
        }
        catch (ServerRequestException ex) when (IsMalformedRequest(ex))
        {
            // 400 — the delete is missing/invalid arguments, so it must not be reported as a protection.
            _logger.Error(ex, "Delete rejected by the server as a malformed request", accountId, documentId);
            return DriveEntryDeleteResult.Failed;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to delete document", accountId, documentId);
            return DriveEntryDeleteResult.Failed;
        }
    }

    private void RemoveFromTreeIfHeld(IDocumentNode? document, TrashReason reason)
    {
        if (document is null)
            return;

        // Removal is keyed by the node's path, with the given trash reason.
        _fileTree.RemoveDocument(document.Path, reason);
    }
}
