using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DirectoryCreatedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage) : IPushHandler
{
    private readonly ILocalStorage _localStorage = localStorage;
    private readonly IRemoteStorage _remoteStorage = remoteStorage;

    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Created)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        var localDirectory = _localStorage.FindDirectory(change.LocalId);
        if (localDirectory is null)
        {
            _logger.Warn("Create directory ignored: Directory does not exist locally", change);
            return PushResult.CreateOutdated();
        }

        if (localDirectory.CloudId is not null)
        {
            _logger.Warn("Create directory ignored: Directory already exists on the server", localDirectory);
            return PushResult.CreateOutdated();
        }

        var createdDirectory = await _remoteStorage.CreateDirectory(change.AccountId, change.CloudParentId, change.Name)
            .ConfigureAwait(false);

        _logger.Info("Directory creation pushed.", change.NodePath, createdDirectory.Id);

        return new PushResult
        {
            CloudId = createdDirectory.Id,
            CloudParentId = createdDirectory.ParentId,
            Name = createdDirectory.Name
        };
    }
}
