/*
 * Keeps the upload history in step with Drive upload events arriving on the event bus. Each
 * per-node handler locks on the event's NodePath, reads every job from the history service, asks
 * DriveUploadJobMatcher for the matching job, changes it and writes it back. A commit either
 * registers a new job or resets an existing one for the new change. Started, progress, completed
 * and failed events then advance that job. Reverts and replays roll jobs back to an earlier
 * finished state or remove them, and commits seen since the last replay are remembered so a replay
 * leaves those in-flight uploads alone.
 */
using System.Collections.Concurrent;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using IxraRia.Core.Domain.Events.Drive;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Uploads.Application.Services.Drive;

public sealed class DriveUploadTracker : IDisposable
{
    private readonly IUploadHistoryService _historyService;
    private readonly IEventBus _eventBus;
    private readonly DriveUploadJobMatcher _jobMatcher;
    private readonly ILogger _logger;

    /// <summary>
    /// One lock object per node path, compared ignoring case, so "A/b.pdf" and "a/B.pdf" are
    /// serialized together; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pathLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Change ids committed since the last replay: OnDriveCommitted adds to it, and
    /// OnDriveUploadsReplayed reads it and then empties it.
    /// </summary>
    private readonly HashSet<Guid> _committedSinceLastReplay = [];

    /// <summary>
    /// Handlers are attached here, so tracking starts as soon as the tracker is built; Dispose
    /// detaches them again.
    /// </summary>
    public DriveUploadTracker(IUploadHistoryService historyService, IEventBus eventBus, DriveUploadJobMatcher jobMatcher)
    {
        _historyService = historyService;
        _eventBus = eventBus;
        _jobMatcher = jobMatcher;
        _logger = LogManager.GetLogger();

        _eventBus.Subscribe<DriveUploadCommitted>(OnDriveCommitted);
        _eventBus.Subscribe<DriveUploadStarted>(OnDriveStarted);
        _eventBus.Subscribe<DriveUploadProgress>(OnDriveProgress);
        _eventBus.Subscribe<DriveUploadCompleted>(OnDriveCompleted);
        _eventBus.Subscribe<DriveUploadFailed>(OnDriveFailed);
        _eventBus.Subscribe<DriveUploadValidationFailed>(OnDriveValidationFailed);
        _eventBus.Subscribe<DriveUploadReverted>(OnDriveReverted);
        _eventBus.Subscribe<DriveUploadsReplayed>(OnDriveUploadsReplayed);
    }

    /// <summary>
    /// An unsubscribe error is logged rather than rethrown, and any calls after the failing one are
    /// skipped.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _eventBus.Unsubscribe<DriveUploadCommitted>(OnDriveCommitted);
            _eventBus.Unsubscribe<DriveUploadStarted>(OnDriveStarted);
            _eventBus.Unsubscribe<DriveUploadProgress>(OnDriveProgress);
            _eventBus.Unsubscribe<DriveUploadCompleted>(OnDriveCompleted);
            _eventBus.Unsubscribe<DriveUploadFailed>(OnDriveFailed);
            _eventBus.Unsubscribe<DriveUploadValidationFailed>(OnDriveValidationFailed);
            _eventBus.Unsubscribe<DriveUploadReverted>(OnDriveReverted);
            _eventBus.Unsubscribe<DriveUploadsReplayed>(OnDriveUploadsReplayed);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to unsubscribe from events.");
        }
    }

    /// <summary>
    /// GetOrAdd stores a single object per path, so every handler for the same path locks the same
    /// instance.
    /// </summary>
    private object GetLock(string path) => _pathLocks.GetOrAdd(path, _ => new object());

    /// <summary>
    /// The change id is recorded before matching, so a replay arriving afterwards skips this job.
    /// Matching is by parent and name, so re-uploading the same name into the same directory reuses
    /// the existing job rather than adding another.
    /// </summary>
    private void OnDriveCommitted(DriveUploadCommitted e)
    {
        try
        {
            _committedSinceLastReplay.Add(e.ChangeId);
            lock (GetLock(e.NodePath))
            {
                var allJobs = _historyService.GetAllJobs();
                var matched = _jobMatcher.FindMatchForCommit(e, allJobs);

                if (matched != null)
                {
                    _logger.Trace("Updating existing job", matched, e);
                    UpdateHistoryJob(e, matched);
                }
                else
                {
                    _logger.Trace("Adding new job", e);
                    AddHistoryJob(e);
                }
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadCommitted", e); }
    }

    private void AddHistoryJob(DriveUploadCommitted e)
    {
        var job = UploadJobFactory.FromDriveUpload(e);
        _historyService.RegisterUpload(job);
    }

    /// <summary>
    /// The snapshot is taken before ResetStatus, so it holds the state from before the reset.
    /// Revert and replay later call TryRevertToPreviousFinished on such jobs.
    /// </summary>
    private void UpdateHistoryJob(DriveUploadCommitted e, UploadJob existingJob)
    {
        existingJob.CaptureFinishedSnapshot();
        existingJob.ResetStatus();

        // A blank BlobPath leaves the job's current source in place.
        if (!string.IsNullOrWhiteSpace(e.BlobPath))
        {
            existingJob.UpdateSource(new DriveUpload(e.NodePath, e.BlobPath));
        }

        existingJob.UpdateChangeId(e.ChangeId);
        existingJob.UpdateFinalName(e.DocumentName);
        existingJob.UpdateAccountInfo(e.AccountId, e.AccountName);

        // The directory Id takes the event's ParentId, which is what FindByParentAndName compares
        // Directory.Id against, so the next commit of the same name in that parent finds this job
        // again.
        var dir = new Directory
        {
            Id = e.ParentId,
            AccountId = e.AccountId,
            ParentId = e.ParentId,
            Name = e.DirectoryName,
            DirectoryClientAccess = e.DirectoryAccess
        };
        existingJob.UpdateDirectory(dir);
        // PathIds are replaced wholesale with the event's list, not merged.
        existingJob.PathIds.Clear();
        existingJob.PathIds.AddRange(e.PathIds);

        _historyService.UpdateJob(existingJob);
    }

    private void OnDriveStarted(DriveUploadStarted e)
    {
        try
        {
            lock (GetLock(e.NodePath))
            {
                var jobs = _historyService.GetAllJobs();
                var matchedJob = _jobMatcher.FindMatchForStarted(e, jobs);

                // A Started event whose change id no job carries is only logged as a warning; no
                // job is created.
                if (matchedJob == null)
                {
                    _logger.Warn("Not found history match", e);
                    return;
                }

                matchedJob.Start();
                _historyService.UpdateJob(matchedJob);
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadStarted", e); }
    }

    private void OnDriveProgress(DriveUploadProgress e)
    {
        try
        {
            lock (GetLock(e.NodePath))
            {
                var jobs = _historyService.GetAllJobs();
                var matchedJob = _jobMatcher.FindMatchForProgress(e, jobs);

                if (matchedJob == null)
                {
                    _logger.Warn("Not found history match", e);
                    return;
                }

                // A New job moves to UploadingBlob only on a positive percent. For example, New
                // with 0 stays New with progress 0, while New with 12 becomes UploadingBlob with
                // progress 12. Jobs in other states keep their status.
                if ((matchedJob.Status == UploadJobStatus.New) && e.Percent > 0)
                {
                    matchedJob.SetStatus(UploadJobStatus.UploadingBlob);
                }

                matchedJob.UpdateProgress(e.Percent);
                _historyService.UpdateJob(matchedJob);
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadProgress", e); }
    }

    private void OnDriveCompleted(DriveUploadCompleted e)
    {
        try
        {
            lock (GetLock(e.NodePath))
            {
                var jobs = _historyService.GetAllJobs();
                var matchedJob = _jobMatcher.FindMatchForCompletion(e, jobs);

                if (matchedJob == null)
                {
                    _logger.Warn("Not found history match", e);
                    return;
                }

                matchedJob.CompleteWithSuccess(e.UploadedDocument);
                _historyService.UpdateJob(matchedJob);
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadCompleted", e); }
    }

    /// <summary>
    /// Looks up by change id directly instead of going through the matcher, so it takes the first
    /// job in list order rather than the newest. An unmatched revert is ignored without a warning.
    /// A job with no earlier finished state to return to is removed.
    /// </summary>
    private void OnDriveReverted(DriveUploadReverted e)
    {
        try
        {
            lock (GetLock(e.NodePath))
            {
                var job = _historyService.GetAllJobs().FirstOrDefault(x => x.ChangeId == e.ChangeId);

                if (job == null)
                {
                    return;
                }

                if (job.TryRevertToPreviousFinished())
                {
                    _historyService.UpdateJob(job);
                }
                else
                {
                    _historyService.RemoveJob(job.Id);
                }
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadReverted", e); }
    }

    /// <summary>
    /// Runs without any path lock and settles every Drive job that is not Finished and whose change
    /// is neither pending in Drive nor committed since the last replay. A job with a null Source or
    /// a null ChangeId is never protected by the pending checks.
    /// </summary>
    private void OnDriveUploadsReplayed(DriveUploadsReplayed e)
    {
        try
        {
            var restored = new List<UploadJob>();
            var dropped = new List<Guid>();

            foreach (var job in _historyService.GetAllJobs())
            {
                // A null Source also fails this test, so such jobs are skipped.
                if (job.Source?.Type != UploadSourceType.Drive)
                    continue;
                if (job.Status is UploadJobStatus.Finished)
                    continue;

                // An upload still settling through the live event stream is not yet resolved;
                // the next replay (or its own stream) handles it.
                if (job.ChangeId is { } changeId
                    && (e.PendingChangeIds.Contains(changeId) || _committedSinceLastReplay.Contains(changeId)))
                {
                    continue;
                }

                // Example: an uploading job whose change id is absent from both sets is restored
                // if it has a previous finished state, and otherwise dropped.
                if (job.TryRevertToPreviousFinished())
                    restored.Add(job);
                else
                    dropped.Add(job.Id);
            }

            // Cleared even when nothing was settled, so each commit shields its job from one
            // replay only.
            _committedSinceLastReplay.Clear();

            // When nothing was restored or dropped, the log entry and both history writes are
            // skipped.
            if (restored.Count == 0 && dropped.Count == 0)
                return;

            _logger.Info(
                "Settled the Drive uploads whose change Drive no longer holds",
                restored.Count, dropped.Count);

            // Writes go out as one batch per kind, not one call per job.
            if (restored.Count > 0)
                _historyService.UpdateJobs(restored);
            if (dropped.Count > 0)
                _historyService.RemoveJobs(dropped);
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadsReplayed"); }
    }

    private void OnDriveFailed(DriveUploadFailed e)
    {
        try
        {
            lock (GetLock(e.NodePath))
            {
                var jobs = _historyService.GetAllJobs();
                var matchedJob = _jobMatcher.FindMatchForFailure(e, jobs);

                if (matchedJob == null)
                {
                    _logger.Warn("Not found history match", e);
                    return;
                }

                // Passing isValidationError false keeps runtime failures distinct from the
                // restriction errors set in OnDriveValidationFailed.
                matchedJob.CompleteWithError(e.ErrorMessage, isValidationError: false);
                _historyService.UpdateJob(matchedJob);
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadFailed", e); }
    }

    /// <summary>
    /// Matches by parent and name, because a validation failure carries no change id to match on.
    /// When no job matches, a new job is registered that already holds the error.
    /// </summary>
    private void OnDriveValidationFailed(DriveUploadValidationFailed e)
    {
        try
        {
            lock (GetLock(e.NodePath))
            {
                _logger.Trace("Validation failed for drive upload", e);
                var jobs = _historyService.GetAllJobs();
                var matchedJob = _jobMatcher.FindMatchForValidationFailure(e, jobs);

                if (matchedJob != null)
                {
                    _logger.Trace("Update existing upload job with validation error", e.NodePath);
                    matchedJob.CompleteWithError(e.RestrictionType, isValidationError: true);
                    _historyService.UpdateJob(matchedJob);
                }
                else
                {
                    _logger.Trace("Add new upload job with validation error", e.NodePath);
                    // Built the same way as in UpdateHistoryJob, so a later commit of this name in
                    // this parent matches the job created here.
                    var dir = new Directory
                    {
                        Id = e.ParentId,
                        AccountId = e.AccountId,
                        ParentId = e.ParentId,
                        Name = e.DirectoryName,
                        DirectoryClientAccess = e.DirectoryAccess
                    };
                    // Without a BlobPath the source is created with DriveUpload.WithoutContent.
                    var source = e.BlobPath is { } blobPath ? new DriveUpload(e.NodePath, blobPath) : DriveUpload.WithoutContent(e.NodePath);
                    var args = new UploadJobArgs
                    {
                        AccountId = e.AccountId,
                        AccountName = e.AccountName,
                        Directory = dir,
                        Source = source,
                        FinalName = e.DocumentName,
                        PathIds = e.PathIds,
                    };
                    var newJob = new UploadJob(args);
                    newJob.CompleteWithError(e.RestrictionType, isValidationError: true);
                    _historyService.RegisterUpload(newJob);
                }
            }
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to track DriveUploadValidationFailed", e); }
    }
}
