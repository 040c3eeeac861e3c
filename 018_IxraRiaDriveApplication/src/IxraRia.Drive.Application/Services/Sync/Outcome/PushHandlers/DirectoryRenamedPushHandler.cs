using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DirectoryRenamedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage) : IPushHandler
{
    private readonly ILocalStorage _localStorage = localStorage;
    private readonly IRemoteStorage _remoteStorage = remoteStorage;

    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Renamed)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        var localDirectory = _localStorage.FindDirectory(change.LocalId);
        if (localDirectory is null)
        {
            _logger.Warn("Rename directory ignored: Directory does not exist locally", change);
            return PushResult.CreateOutdated();
        }

        change.CloudId ??= localDirectory.CloudId;
        if (change.CloudId is not { } cloudId)
        {
            _logger.Warn("Rename directory ignored: Null CloudId on not initial change sync", localDirectory);
            return PushResult.CreateOutdated();
        }

        var renamedDirectory = await _remoteStorage.RenameDirectory(change.AccountId, change.CloudParentId, cloudId,
            change.Name).ConfigureAwait(false);

        _logger.Info("Directory rename pushed.", change.NodePath, renamedDirectory.Id, renamedDirectory.Name);

        return new PushResult { Name = renamedDirectory.Name };
    }
}
