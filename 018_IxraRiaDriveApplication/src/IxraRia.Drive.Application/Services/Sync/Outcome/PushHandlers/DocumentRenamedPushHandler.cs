/*
 * Pushes a local document rename to remote storage. PushChange accepts only Renamed changes. It
 * reports the change as outdated when the document is gone locally or has no cloud id. Otherwise
 * it fills a missing cloud id on the change from the local node, then updates the remote document
 * name and returns the remote update time.
 */
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DocumentRenamedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage) : DocumentPushHandler
{
    private readonly ILocalStorage _localStorage = localStorage;
    private readonly IRemoteStorage _remoteStorage = remoteStorage;

    private readonly ILogger _logger = LogManager.GetLogger();

    protected async override Task<PushResult> PushChange(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Renamed)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        _logger.Trace($"Renaming document: {change}");

        var localDocumentNode = _localStorage.FindDocument(change.LocalId);
        if (localDocumentNode is null)
        {
            _logger.Warn("Rename document ignored: Document does not exist locally", change);
            return PushResult.CreateOutdated();
        }

        // Change that was potentially already sent before, and node is sync on cloud
        if (change.CloudId is null)
        {
            if (localDocumentNode.CloudId is null)
            {
                _logger.Warn("Rename document ignored: Null CloudId on not initial change sync", localDocumentNode);
                return PushResult.CreateOutdated();
            }

            // Writes the id onto the change itself, so it stays set for any later use of this same
            // change object.
            change.CloudId = localDocumentNode.CloudId;
        }

        // Both ids must be present now; CloudParentId is not filled here, so a change without it
        // throws.
        change.CloudParentId.ThrowIfArgumentNull();
        change.CloudId.ThrowIfArgumentNull();

        var updatedDocument = await _remoteStorage.UpdateDocument(change.AccountId, change.CloudParentId, change.CloudId.Value, newDocumentName: change.Name)
            .ConfigureAwait(false);

        _logger.Info("Document rename pushed.", change.NodePath, updatedDocument.Id);

        return new PushResult
        {
            CloudUpdatedAt = updatedDocument.UpdatedAt.GetValueOrDefault()
        };
    }
}
