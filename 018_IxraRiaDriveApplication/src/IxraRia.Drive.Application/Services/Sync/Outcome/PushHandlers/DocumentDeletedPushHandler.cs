using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DocumentDeletedPushHandler : DocumentPushHandler
{
    private readonly IRemoteStorage _remoteStorage;

    private readonly ILogger _logger = LogManager.GetLogger();

    // A deleted document has left the tree already: there is nothing local to look up.
    public DocumentDeletedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage)
    {
        _remoteStorage = remoteStorage;
    }

    protected override async Task<PushResult> PushChange(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Deleted)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        if (change.CloudId is not { } cloudId)
        {
            _logger.Warn("Delete document ignored: the document never reached the server", change);
            return PushResult.CreateOutdated();
        }

        await _remoteStorage.DeleteDocument(change.AccountId, cloudId).ConfigureAwait(false);

        _logger.Info("Document deletion pushed.", change.NodePath, cloudId);

        return new PushResult { CloudId = cloudId };
    }
}
