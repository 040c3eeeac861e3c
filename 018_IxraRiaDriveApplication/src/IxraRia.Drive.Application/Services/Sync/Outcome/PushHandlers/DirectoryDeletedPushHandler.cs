using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public sealed class DirectoryDeletedPushHandler : IPushHandler
{
    private readonly IRemoteStorage _remoteStorage;
    private readonly ILocalChangeRepository _localChangeRepository;

    private readonly ILogger _logger = LogManager.GetLogger();

    // A deleted directory has left the tree already: there is nothing local to look up.
    public DirectoryDeletedPushHandler(ILocalStorage localStorage, IRemoteStorage remoteStorage,
        ILocalChangeRepository localChangeRepository)
    {
        _remoteStorage = remoteStorage;
        _localChangeRepository = localChangeRepository;
    }

    public async Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (change.Type != ChangeTypes.Deleted)
        {
            throw new InvalidOperationException($"Cannot process type: {change.Type}.");
        }

        if (change.CloudId is not { } cloudId)
        {
            _logger.Warn("Delete directory ignored: the directory never reached the server", change);
            return PushResult.CreateOutdated();
        }

        // The deletions of what was inside go first; the server would otherwise take them down with the directory.
        if (_localChangeRepository.HasPendingDeletionUnder(change.NodePath))
        {
            throw new DirectoryChildrenPendingDeletionException();
        }

        await _remoteStorage.DeleteDirectory(change.AccountId, cloudId).ConfigureAwait(false);

        _logger.Info("Directory deletion pushed.", change.NodePath, cloudId);

        return new PushResult { CloudId = cloudId };
    }
}
