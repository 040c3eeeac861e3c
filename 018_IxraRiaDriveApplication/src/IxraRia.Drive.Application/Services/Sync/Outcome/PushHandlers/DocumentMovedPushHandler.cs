using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DocumentMovedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage) : DocumentPushHandler
{
    private readonly ILocalStorage _localStorage = localStorage;
    private readonly IRemoteStorage _remoteStorage = remoteStorage;

    private readonly ILogger _logger = LogManager.GetLogger();

    protected override async Task<PushResult> PushChange(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Moved)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        _logger.Trace($"Moving document: {change}");

        var localDocumentNode = _localStorage.FindDocument(change.LocalId);
        if (localDocumentNode is null)
        {
            _logger.Warn("Move document ignored: Document does not exist locally", change);
            return PushResult.CreateOutdated();
        }

        if (change.CloudId is null)
        {
            if (localDocumentNode.CloudId is null)
            {
                _logger.Warn("Move document ignored: Null CloudId on not initial change sync", localDocumentNode);
                return PushResult.CreateOutdated();
            }

            change.CloudId = localDocumentNode.CloudId;
        }

        change.CloudId.ThrowIfArgumentNull();

        var movedDocument = await _remoteStorage.MoveDocument(change.OldAccountId ?? change.AccountId,
            change.CloudId.Value, change.AccountId, change.CloudParentId).ConfigureAwait(false);

        _logger.Info("Document move pushed.", change.NodePath, movedDocument.Id, movedDocument.ParentId);

        return new PushResult
        {
            CloudParentId = movedDocument.ParentId,
            CloudUpdatedAt = movedDocument.UpdatedAt.GetValueOrDefault()
        };
    }
}
