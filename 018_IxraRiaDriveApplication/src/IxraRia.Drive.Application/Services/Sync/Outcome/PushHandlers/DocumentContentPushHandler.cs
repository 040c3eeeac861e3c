using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Events.Drive;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

/// <summary>
/// Uploads a document's content: a document the server does not have yet is created with it, an existing one gets it
/// as its new blob. A rescued document is created from the blob the server already holds.
/// </summary>
public sealed class DocumentContentPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage, IEventBus eventBus)
    : DocumentPushHandler
{
    private readonly ILocalStorage _localStorage = localStorage;
    private readonly IRemoteStorage _remoteStorage = remoteStorage;
    private readonly IEventBus _eventBus = eventBus;

    private readonly ILogger _logger = LogManager.GetLogger();

    protected override async Task<PushResult> PushChange(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Content)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        if (_localStorage.FindDocument(change.LocalId) is null)
        {
            _logger.Warn("Content push ignored: Document does not exist locally", change);
            return PushResult.CreateOutdated();
        }

        Document document;
        if (change.RescueBlobSignedId is { } blobSignedId)
        {
            document = await _remoteStorage.CreateDocumentFromBlobSignedId(change.AccountId, change.CloudParentId,
                change.Name, blobSignedId).ConfigureAwait(false);
        }
        else
        {
            if (change.BlobPath is null || !File.Exists(change.BlobPath))
            {
                throw new FileNotFoundException($"The content to upload is gone: {change.NodePath}.", change.BlobPath);
            }

            _eventBus.Publish(new DriveUploadStarted(change.ChangeId, change.CloudParentId, change.Name, change.NodePath));
            var progress = new Progress<int>(percent => _eventBus.Publish(
                new DriveUploadProgress(change.ChangeId, change.CloudParentId, change.Name, change.NodePath, percent)));

            document = change.CloudId is { } cloudId
                ? await _remoteStorage.UpdateDocument(change.AccountId, change.CloudParentId, cloudId, change.Name,
                    change.BlobPath, progress, cancellationToken).ConfigureAwait(false)
                : await _remoteStorage.CreateDocument(change.AccountId, change.CloudParentId, change.Name,
                    change.NodePath, change.BlobPath, progress, cancellationToken).ConfigureAwait(false);
        }

        _logger.Info("Document content pushed.", change.NodePath, document.Id, change.IsNewLocal);
        _eventBus.Publish(new DriveUploadCompleted(change.ChangeId, change.CloudParentId, change.Name, change.NodePath, document));

        return new PushResult
        {
            CloudId = document.Id,
            CloudParentId = document.ParentId,
            Name = document.Name,
            BlobId = document.BlobSignedId,
            CloudUpdatedAt = document.UpdatedAt.GetValueOrDefault()
        };
    }
}
