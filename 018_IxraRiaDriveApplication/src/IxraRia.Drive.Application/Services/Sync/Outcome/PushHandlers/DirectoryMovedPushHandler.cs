using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DirectoryMovedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage) : IPushHandler
{
    private readonly ILocalStorage _localStorage = localStorage;
    private readonly IRemoteStorage _remoteStorage = remoteStorage;

    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Moved)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        var localDirectory = _localStorage.FindDirectory(change.LocalId);
        if (localDirectory is null)
        {
            _logger.Warn("Move directory ignored: Directory does not exist locally", change);
            return PushResult.CreateOutdated();
        }

        change.CloudId ??= localDirectory.CloudId;
        if (change.CloudId is not { } cloudId)
        {
            _logger.Warn("Move directory ignored: Null CloudId on not initial change sync", localDirectory);
            return PushResult.CreateOutdated();
        }

        var moveResult = await _remoteStorage.MoveDirectory(change.OldAccountId ?? change.AccountId, cloudId,
            change.AccountId, change.CloudParentId).ConfigureAwait(false);

        // The server answered with the directory somewhere else than where it was asked to go.
        var isOutOfSync = moveResult.Directory is { } movedDirectory && movedDirectory.ParentId != change.CloudParentId;

        _logger.Info("Directory move pushed.", change.NodePath, cloudId, moveResult.Status, isOutOfSync);

        return new PushResult
        {
            CloudParentId = moveResult.Directory?.ParentId,
            IsOutOfSync = isOutOfSync,
            OutOfSyncContext = isOutOfSync ? moveResult : null
        };
    }
}
