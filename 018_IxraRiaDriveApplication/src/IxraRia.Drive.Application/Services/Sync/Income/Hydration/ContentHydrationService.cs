using System.ComponentModel;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;
using IxraRia.DataAccess.Clients;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Coordinates the downloads of documents whose content is on the server only. One
/// <see cref="DocumentHydrationJob"/> runs per document; the jobs are pumped by a fixed set of
/// <see cref="HydrationPartition"/>s, a document always by the same one, reads ahead of background fill. A finished
/// download is sealed as the document's current version.
/// </summary>
[Localizable(false)]
public sealed class ContentHydrationService : IContentHydrationService, IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IDocumentVersionStore _versionStore;
    private readonly IStorageDownloadClient _storageDownloadClient;
    private readonly IDocumentClient _documentClient;
    private readonly IFileTree _fileTree;
    private readonly INetworkStatusService _networkStatusService;
    private readonly SyncSuspensionState _suspension;
    private readonly HydrationSettings _settings;
    private readonly TimeProvider _timeProvider;

    private readonly object _jobsLock = new();
    private readonly Dictionary<Guid, DocumentHydrationJob> _jobs = new();
    private readonly CancellationTokenSource _stopping = new();
    private HydrationPartition[]? _partitions;

    public ContentHydrationService(IDocumentVersionStore versionStore, IStorageDownloadClient storageDownloadClient,
        IDocumentClient documentClient, IFileTree fileTree, INetworkStatusService networkStatusService,
        SyncSuspensionState suspension, HydrationSettings settings, TimeProvider timeProvider)
    {
        _versionStore = versionStore;
        _storageDownloadClient = storageDownloadClient;
        _documentClient = documentClient;
        _fileTree = fileTree;
        _networkStatusService = networkStatusService;
        _suspension = suspension;
        _settings = settings;
        _timeProvider = timeProvider;
    }

    public async Task<HydrationReadResult> ReadRangeAsync(IDocumentNode document, long offset, byte[] buffer)
    {
        if (!document.NeedsRetrieveContent()) return HydrationReadResult.NotNeeded;
        if (_suspension.IsSuspended) return HydrationReadResult.Suspended;
        if (!_networkStatusService.IsConnected) return HydrationReadResult.Offline;

        try
        {
            var job = await GetOrStartJobAsync(document, _stopping.Token);
            if (job is null) return HydrationReadResult.Gone;

            var length = Math.Min(buffer.Length, Math.Max(0, job.ContentSize - offset));
            if (length > 0)
            {
                job.RequestRange(offset, length);
                PartitionOf(job.LocalId).QueueForRead(job.LocalId);

                if (!await job.WaitForRangeAsync(offset, length, _settings.ReadWaitBudget, _stopping.Token))
                {
                    return job.IsGone ? HydrationReadResult.Gone
                        : job.IsEnded ? HydrationReadResult.Error
                        : HydrationReadResult.Timeout;
                }
            }

            if (job.TryReadStaged(offset, buffer, out var bytesRead))
                return HydrationReadResult.Served((int)Math.Min(bytesRead, length), job.Staging.VersionId!);

            // Sealed meanwhile: the content is the document's current version now.
            if (document.CurrentVersionId is not { } versionId)
                return HydrationReadResult.Error;

            document.ReadContent(buffer, offset, out bytesRead, versionId);
            return HydrationReadResult.Served(bytesRead, versionId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.Error(exception, "Failed to read a range of a document's content", document.Path, offset);
            return HydrationReadResult.Error;
        }
    }

    public async Task<SyncContentResult> EnsureContentAsync(IDocumentNode document, CancellationToken cancellationToken = default)
    {
        if (!document.NeedsRetrieveContent()) return SyncContentResult.Success;
        if (_suspension.IsSuspended) return SyncContentResult.Suspended;
        if (!_networkStatusService.IsConnected) return SyncContentResult.Offline;

        var job = await GetOrStartJobAsync(document, cancellationToken);
        if (job is null) return SyncContentResult.NotFound;

        PartitionOf(job.LocalId).QueueForBackgroundFill(job.LocalId);
        if (await job.WaitForEndAsync(_settings.ContentWaitBudget, cancellationToken))
            return SyncContentResult.Success;

        return job.IsGone ? SyncContentResult.NotFound : SyncContentResult.Error;
    }

    public async Task<HydrationBaseResult> AttachToBaseAsync(IDocumentNode document, CancellationToken cancellationToken = default)
    {
        if (!document.NeedsRetrieveContent()) return HydrationBaseResult.NotNeeded;
        if (_suspension.IsSuspended || !_networkStatusService.IsConnected) return HydrationBaseResult.Unavailable;

        var job = await GetOrStartJobAsync(document, cancellationToken);
        if (job is null) return HydrationBaseResult.Unavailable;

        PartitionOf(job.LocalId).QueueForBackgroundFill(job.LocalId);
        return HydrationBaseResult.Attached(job.Staging.VersionId!, job.ContentSize);
    }

    public void Dispose()
    {
        _stopping.Cancel();

        HydrationPartition[]? partitions;
        List<DocumentHydrationJob> jobs;
        lock (_jobsLock)
        {
            partitions = _partitions;
            jobs = _jobs.Values.ToList();
            _jobs.Clear();
        }

        foreach (var partition in partitions ?? [])
            partition.Complete();

        foreach (var job in jobs)
        {
            // A kept download resumes from its block map on the next start.
            job.Dispose();
            _versionStore.ReleaseStagedDownload(job.Staging);
        }
    }

    private HydrationPartition PartitionOf(Guid localId)
    {
        lock (_jobsLock)
        {
            if (_partitions is null)
            {
                _partitions = Enumerable.Range(0, _settings.PartitionCount).Select(_ => new HydrationPartition()).ToArray();
                foreach (var partition in _partitions)
                    _ = Task.Run(() => RunPartitionAsync(partition, _stopping.Token));
            }

            return _partitions[HydrationPartitionRouter.PartitionFor(localId, _partitions.Length)];
        }
    }

    private async Task<DocumentHydrationJob?> GetOrStartJobAsync(IDocumentNode document, CancellationToken cancellationToken)
    {
        lock (_jobsLock)
        {
            if (_jobs.TryGetValue(document.LocalId, out var running) && !running.IsEnded)
                return running;
        }

        var target = await ResolveTargetAsync(document, cancellationToken);
        if (target is null) return null;

        lock (_jobsLock)
        {
            if (_jobs.TryGetValue(document.LocalId, out var running) && !running.IsEnded)
                return running;

            var job = CreateJob(target);
            _jobs[target.LocalId] = job;
            return job;
        }
    }

    /// <summary>
    /// What is to be downloaded, as the server has it now. <c>null</c> when the server no longer has the document.
    /// </summary>
    private async Task<DocumentHydrationTarget?> ResolveTargetAsync(IDocumentNode document, CancellationToken cancellationToken)
    {
        if (document.CloudId is not { } cloudId || document.CloudParentId is not { } cloudParentId)
            return null;

        var cloudDocument = await _documentClient
            .GetDocument(document.AccountId, cloudParentId, cloudId, RequestOptions.ForceUpdate)
            .WaitAsync(cancellationToken);

        if (cloudDocument?.DownloadPath is null)
        {
            _logger.Warn("The server has no content to download for the document", document.Path, cloudId);
            return null;
        }

        return new DocumentHydrationTarget(document.LocalId, document.Path, document.AccountId, cloudParentId, cloudId,
            cloudDocument.BlobSignedId ?? $"{cloudId}:{cloudDocument.UpdatedAt:O}", cloudDocument.Size,
            cloudDocument.DownloadPath);
    }

    /// <summary>
    /// A job for the target, resuming a download kept from an earlier one when its block map is for the same content.
    /// </summary>
    private DocumentHydrationJob CreateJob(DocumentHydrationTarget target)
    {
        VersionStagingHandle? staging = null;
        ContentBlockMapFile? blockMap = null;

        foreach (var kept in _versionStore.TakeStagedDownloads(target.LocalId, target.DocumentPath))
        {
            if (blockMap is null &&
                ContentBlockMapFile.TryOpen(kept.StagingPath, target.BlobId, target.ContentSize, _settings.BlockSize) is { } keptMap)
            {
                staging = kept;
                blockMap = keptMap;
                _logger.Info("Resuming a kept download", target.DocumentPath, target.BlobId);
                continue;
            }

            _versionStore.Abort(kept);
        }

        if (staging is null || blockMap is null)
        {
            staging = _versionStore.BeginVersion(target.LocalId, target.DocumentPath, VersionStagingKind.Download);
            blockMap = ContentBlockMapFile.Create(staging.Value.StagingPath, target.BlobId, target.ContentSize, _settings.BlockSize);
        }

        var job = new DocumentHydrationJob(target, staging.Value, blockMap, _storageDownloadClient, _settings, _timeProvider);
        job.EnsureStagingFile();
        return job;
    }

    private async Task RunPartitionAsync(HydrationPartition partition, CancellationToken stopping)
    {
        try
        {
            while (await partition.TakeNextAsync(stopping) is { } localId)
            {
                DocumentHydrationJob? job;
                lock (_jobsLock)
                    _jobs.TryGetValue(localId, out job);

                if (job is null || job.IsEnded) continue;

                var outcome = await job.PumpOnceAsync(stopping);
                switch (outcome.Result)
                {
                    case HydrationPumpResult.Complete:
                        Publish(job);
                        break;
                    case HydrationPumpResult.Failed when job.IsGone || job.ConsecutiveFailures >= _settings.MaxConsecutiveFailures:
                        Abandon(job);
                        break;
                    case HydrationPumpResult.Fetched or HydrationPumpResult.Idle or HydrationPumpResult.Failed:
                        if (job.HasBlockedReaders || job.ContentSize <= _settings.MaxUnattendedPrefetchSize)
                            partition.QueueForBackgroundFill(localId);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            _logger.Trace("Hydration partition stopped");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Hydration partition failed");
        }
    }

    /// <summary>
    /// Seals the finished download as the document's current version, unless the document has left the tree or its
    /// server content moved on meanwhile: then the download serves only the handles still pinned to it.
    /// </summary>
    private void Publish(DocumentHydrationJob job)
    {
        if (!job.TryBeginPublish()) return;

        IDocumentNode? document = null;
        try
        {
            using (var seal = job.TakeStagingForSeal())
            {
                if (seal is null) return;

                if (_fileTree.TryGetDocument(job.LocalId, out document) &&
                    (document.BlobId is null || document.BlobId == job.ContentIdentity))
                {
                    document.UpdateUnderContentLock(() =>
                    {
                        _versionStore.SealAsCurrent(job.Staging);
                        document.ContentState &= ~Outcome.ContentSyncStates.ChangedRemotely;
                    });
                }
                else
                {
                    job.MarkSuperseded();
                    _versionStore.TrySealForPinnedHandles(job.Staging);
                }
            }

            _logger.Info("Document content downloaded", job.DocumentPath, job.ContentSize, job.IsSuperseded);

            if (document is { HasPendingSeal: true } && !job.IsSuperseded)
                document.RedeemPendingSeal();

            job.Finish();
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to seal a downloaded document", job.DocumentPath);
            _versionStore.Abort(job.Staging);
            job.Fail();
        }
        finally
        {
            Forget(job);
        }
    }

    /// <summary>
    /// Gives the download up; what it staged is kept for the next attempt to resume.
    /// </summary>
    private void Abandon(DocumentHydrationJob job)
    {
        _logger.Warn("Download given up", job.DocumentPath, job.ConsecutiveFailures, job.IsGone);

        job.Dispose();
        if (job.IsGone)
            _versionStore.Abort(job.Staging);
        else
            _versionStore.ReleaseStagedDownload(job.Staging);

        Forget(job);
    }

    private void Forget(DocumentHydrationJob job)
    {
        lock (_jobsLock)
        {
            if (_jobs.TryGetValue(job.LocalId, out var current) && ReferenceEquals(current, job))
                _jobs.Remove(job.LocalId);
        }
    }
}
