/*
 * Keeps an in-memory registry of upload jobs keyed by job id, persists it through the history
 * storage, and raises events whenever jobs are added, changed or removed. Each mutation first
 * changes the dictionary and journals the change through RecordChange while holding _historyLock,
 * then raises its event and saves a snapshot once the lock is released. The constructor loads
 * stored history and then subscribes to document and directory events from the event bus, so
 * outside renames, moves and deletions reach the registry. RefreshJobsAsync pulls document state
 * from the server, copies changed fields into the matching jobs, and drops jobs whose documents
 * the server no longer returns.
 */
using System.Collections.Concurrent;
using IxraRia.Analytics;
using IxraRia.Application.Exceptions;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Comparers;
using IxraRia.Core.Domain.Events;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using Directory = IxraRia.Core.Domain.Entities.Directory;
namespace IxraRia.Uploads.Application.Services;

/// <summary>
///     Maintains the upload job registry and emits events when it changes.
/// </summary>
public class UploadHistoryService : IUploadHistoryService, IDisposable
{
    /// <summary>
    ///     The maximum number of upload-history entries refreshed during metadata sync.
    /// </summary>
    private const int HistorySyncLimit = 50;

    /// <summary>
    /// Readers such as GetJob and GetUploadHistory use the concurrent dictionary without the lock,
    /// while every compound change that also journals runs under _historyLock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, UploadJob> _history = new();
    private readonly IUploadHistoryStorage _uploadHistoryStorage;
    private readonly IEventBus _eventBus;
    private readonly IUploadDocumentStorage _uploadDocumentStorage;
    private readonly IPrintingService _printingService;
    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Guards the history updates together with _journaledStatusByJob and the read of
    /// LastRecordedSequence, so a journal entry and a captured snapshot describe the same state.
    /// </summary>
    private readonly object _historyLock = new();
    /// <summary>
    /// Records the last status each job was journaled at, so repeated updates at the same status
    /// are not journaled again. It is a plain dictionary and is only touched while _historyLock is
    /// held.
    /// </summary>
    private readonly Dictionary<Guid, UploadJobStatus> _journaledStatusByJob = [];
    /// <summary>
    /// Allows one refresh against the server at a time, so overlapping syncs cannot apply document
    /// state to the same jobs at once.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    ///     Raised when a new upload job is registered.
    /// </summary>
    public event EventHandler<UploadJobEventArgs>? NewJobRegistered;

    /// <summary>
    ///     Raised when an existing upload job is updated.
    /// </summary>
    public event EventHandler<UploadJobEventArgs>? JobUpdated;

    /// <summary>
    ///     Raised when multiple upload jobs are updated in a single batch (e.g., from a refresh).
    /// </summary>
    public event EventHandler<UploadJobsEventArgs>? JobsUpdated;

    /// <summary>
    ///     Raised when multiple upload jobs are removed from the history in a single batch (e.g., from a clear operation).
    /// </summary>
    public event EventHandler<UploadJobsEventArgs>? JobsRemoved;

    /// <summary>
    ///     Unsubscribes this instance from its event bus subscriptions.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe errors are logged and swallowed, so disposal never throws.
        try
        {
            _eventBus.Unsubscribe<DocumentRemovedEvent>(OnDocumentRemoved);
            _eventBus.Unsubscribe<DocumentRenamedEvent>(OnDocumentRenamed);
            _eventBus.Unsubscribe<DocumentMovedEvent>(OnDocumentMoved);
            _eventBus.Unsubscribe<DirectoryRemovedEvent>(OnDirectoryRemoved);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }

    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="UploadHistoryService" /> class that uses the specified event bus for
    ///     communication.
    /// </summary>
    public UploadHistoryService(
        IUploadHistoryStorage uploadHistoryStorage,
        IEventBus eventBus,
        IUploadDocumentStorage uploadDocumentStorage,
        IPrintingService printingService)
    {
        _uploadHistoryStorage = uploadHistoryStorage;
        _eventBus = eventBus;
        _uploadDocumentStorage = uploadDocumentStorage;
        _printingService = printingService;
        // History is loaded before the event subscriptions, so the first handler to run already
        // sees the stored jobs. LoadHistory catches its own errors, and a failed load leaves the
        // registry empty or partly filled.
        LoadHistory();
        _eventBus.Subscribe<DocumentRemovedEvent>(OnDocumentRemoved);
        _eventBus.Subscribe<DocumentRenamedEvent>(OnDocumentRenamed);
        _eventBus.Subscribe<DocumentMovedEvent>(OnDocumentMoved);
        _eventBus.Subscribe<DirectoryRemovedEvent>(OnDirectoryRemoved);
    }
    
    /// <inheritdoc />
    public void RegisterUpload(UploadJob job)
    {
        lock (_historyLock)
        {
            // A job whose id is already registered is ignored: it gets no journal entry, no event
            // and no save.
            if (!_history.TryAdd(job.Id, job))
                return;

            RecordUpsert(job);
        }

        // The event and the save come after the lock is released, so handlers never run while
        // other threads wait on _historyLock.
        NewJobRegistered?.Invoke(this, new UploadJobEventArgs(job));
        SaveHistoryDeferred();
    }

    public void UpdateJob(UploadJob job)
    {
        lock (_historyLock)
        {
            // Jobs that were never registered or were already removed are ignored, so UpdateJob
            // never adds a job.
            if (!_history.ContainsKey(job.Id))
                return;

            _history[job.Id] = job;

            // Only a status change is journaled. For example, a job journaled at one status and
            // updated again at that same status is stored and saved in the snapshot, but it adds
            // no journal entry. A job loaded from storage has no entry in _journaledStatusByJob,
            // so its first update is always journaled.
            if (WasJournaledAtAnotherStatus(job))
                RecordUpsert(job);
        }

        JobUpdated?.Invoke(this, new UploadJobEventArgs(job));
        SaveHistoryDeferred();
    }

    /// <inheritdoc />
    public void UpdateJobs(IReadOnlyCollection<UploadJob> jobs)
    {
        // Collects only the jobs that were actually in the registry, which become the payload of
        // JobsUpdated.
        var updatedJobs = new List<UploadJob>(jobs.Count);

        lock (_historyLock)
        {
            var dirtyJobs = new List<UploadJob>();

            foreach (var job in jobs)
            {
                if (!_history.ContainsKey(job.Id))
                    continue;

                _history[job.Id] = job;
                updatedJobs.Add(job);

                if (WasJournaledAtAnotherStatus(job))
                    dirtyJobs.Add(job);
            }

            // All journaled changes in the batch go out in one RecordChange call, not one call per
            // job.
            if (dirtyJobs.Count > 0)
                RecordUpsert(dirtyJobs);
        }

        // When none of the supplied jobs is registered, no event is raised and nothing is saved.
        if (updatedJobs.Count == 0)
            return;

        JobsUpdated?.Invoke(this, new UploadJobsEventArgs(updatedJobs));
        SaveHistoryDeferred();
    }

    /// <inheritdoc />
    public void RemoveJobs(IReadOnlyCollection<Guid> jobIds)
    {
        var removedJobs = new List<UploadJob>(jobIds.Count);

        lock (_historyLock)
        {
            foreach (var jobId in jobIds)
            {
                // A duplicate id in jobIds fails its second TryRemove and is skipped, so each job
                // shows up at most once in removedJobs and in the journal.
                if (!_history.TryRemove(jobId, out var removedJob) || removedJob == null)
                    continue;

                removedJobs.Add(removedJob);
                // Dropping the journaled status means a job re-registered later with the same id
                // is journaled as new.
                _journaledStatusByJob.Remove(jobId);
            }

            if (removedJobs.Count > 0)
                RecordRemoval(removedJobs.Select(x => x.Id).ToList());
        }

        if (removedJobs.Count == 0)
            return;

        JobsRemoved?.Invoke(this, new UploadJobsEventArgs(removedJobs));
        SaveHistoryDeferred();
    }

    public void SaveHistory()
    {
        // Writes the snapshot at once through SaveNow, unlike SaveHistoryDeferred, which hands it
        // to SaveDeferred.
        var (snapshot, sequence) = CaptureHistory();
        _uploadHistoryStorage.SaveNow(snapshot, sequence);
    }

    public void LoadHistory()
    {
        try
        {
            var uploadHistory = _uploadHistoryStorage.Load();
            foreach (var job in uploadHistory)
            {
                // Take extra care for upload source initialization
                if (job.Source is PrintedDocument printed)
                {
                    // Restored printed-document sources get the printing service here, since they
                    // are rebuilt from storage and were not created with it.
                    printed.Initialize(_printingService);
                }

                // TryAdd keeps the first job when stored history holds the same id twice.
                _history.TryAdd(job.Id, job);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to load upload history");
        }
    }

    public UploadJob? GetJob(Guid jobId)
    {
        return _history.GetValueOrDefault(jobId);
    }

    /// <inheritdoc />
    public UploadJob? GetJob(IUploadSource uploadSource)
    {
        // Works on a copy of the values, so the scan is not affected by jobs added or removed
        // meanwhile.
        var jobs = GetUploadHistory();

        var printedDocumentUploadSource = uploadSource as PrintedDocument;
        var localDocumentUploadSource = uploadSource as LocalDocument;
        var driveUploadSource = uploadSource as DriveUpload;

        // Each job is matched by its source kind: printed documents by JobKey, local documents and
        // drive uploads by Id. A source kind other than these three never matches, and the first
        // matching job in the copied list is returned.
        foreach (var job in jobs)
        {
            var printedDocumentUploadSourceExample = job.Source as PrintedDocument;
            if (printedDocumentUploadSourceExample != null && printedDocumentUploadSource != null)
            {
                if (printedDocumentUploadSource.JobKey == printedDocumentUploadSourceExample.JobKey)
                {
                    return job;
                }
            }
            else
            {
                var localDocumentUploadSourceExample = job.Source as LocalDocument;
                if (localDocumentUploadSourceExample != null && localDocumentUploadSource != null)
                {
                    if (localDocumentUploadSource.Id == localDocumentUploadSourceExample.Id)
                    {
                        return job;
                    }
                }
                else
                {
                    var driveUploadSourceExample = job.Source as DriveUpload;
                    if (driveUploadSourceExample != null && driveUploadSource != null)
                    {
                        if (driveUploadSourceExample.Id == driveUploadSource.Id)
                        {
                            return job;
                        }
                    }
                }
            }
        }

        return null;
    }

    public bool RemoveJob(Guid jobId)
    {
        return RemoveJob(jobId, false);
    }

    public IEnumerable<UploadJob> GetUploadHistory(Func<UploadJob, bool> predicate)
    {
        return _history.Values.Where(predicate).ToList();
    }

    /// <summary>
    /// Completes when the history storage reports that it is idle, which lets callers wait for
    /// pending saves.
    /// </summary>
    public Task WhenIdleAsync()
    {
        return _uploadHistoryStorage.WhenIdleAsync();
    }

    /// <inheritdoc />
    public async Task<bool> UpdateHistoryAsync()
    {
        var succeeded = false;
        try
        {
            // Only jobs that already have an uploaded document are synced, limited to the 50 most
            // recently created. For example, with 80 such jobs the 30 oldest by CreatedAt are left
            // out of this refresh.
            var historyJobs = GetUploadHistory()
                .Where(j => j?.UploadedDocument != null)
                .OrderByDescending(j => j.CreatedAt)
                .Take(HistorySyncLimit)
                .ToList();


            succeeded = await RefreshJobsAsync(historyJobs).ConfigureAwait(false);

            return succeeded;
        }
        finally
        {
            // Analytics are recorded in finally, so the result is logged even if the refresh
            // throws, in which case succeeded is still false.
            ApplicationAnalytics.Service?.LogHistorySyncAction(succeeded);
        }
    }

    /// <inheritdoc />
    public Task<bool> UpdateDocumentsAsync(IReadOnlyCollection<long> documentIds)
    {
        // A HashSet makes each Contains check in the predicate a constant-time lookup for large id
        // lists.
        var ids = documentIds.ToHashSet();
        var jobs = GetUploadHistory(j => j.UploadedDocument != null && ids.Contains(j.UploadedDocument.Id)).ToList();
        return RefreshJobsAsync(jobs);
    }

    /// <inheritdoc />
    public IReadOnlyList<UploadJob> GetUploadHistory()
    {
        // Returns a fresh list each time, so callers may enumerate it while the registry changes.
        return _history.Values.ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<UploadJob> GetAllJobs()
    {
        return _history.Values.ToList();
    }

    /// <summary>
    ///     Refreshes the supplied jobs against server state and returns whether the refresh succeeded.
    /// </summary>
    private async Task<bool> RefreshJobsAsync(IReadOnlyCollection<UploadJob> historyJobs)
    {
        // An empty request counts as success and returns before the gate is taken or the server is
        // contacted.
        if (historyJobs.Count == 0)
        {
            return true;
        }
        
        await _refreshGate.WaitAsync().ConfigureAwait(false);

        try
        {
            var updatedAny = false;
            // When several jobs point at the same document, only the first is refreshed from the
            // server response.
            var jobsByDocId = historyJobs
                .Where(j => j.UploadedDocument != null)
                .GroupBy(j => j.UploadedDocument.Id)
                .ToDictionary(g => g.Key, g => g.First());
            var requestedDocIds = new HashSet<long>(jobsByDocId.Keys);

            // A single call fetches every requested document, so one server failure fails the
            // whole refresh through the catch blocks below.
            var docs = await _uploadDocumentStorage.GetDocumentsByIds(requestedDocIds.ToArray()).ConfigureAwait(false);

            foreach (var doc in docs)
            {
                if (!jobsByDocId.TryGetValue(doc.Id, out var jobToUpdate) || jobToUpdate == null)
                {
                    continue;
                }

                // UpdateDocumentInfo changes the job object in place and may throw when an account
                // or directory lookup fails, which ends the whole refresh as a failure.
                if (await UpdateDocumentInfo(jobToUpdate, doc))
                {
                    // This assignment goes straight to the dictionary without the journal, and the
                    // refreshed state is persisted by the SaveHistory call at the end.
                    _history[jobToUpdate.Id] = jobToUpdate;
                    updatedAny = true;

                    // A failing JobUpdated handler is logged so that the other documents are still
                    // processed.
                    try
                    {
                        JobUpdated?.Invoke(this, new UploadJobEventArgs(jobToUpdate));
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Failed to process JobUpdated event in upload history");
                    }
                }
            }

            var returnedIds = new HashSet<long>(docs.Select(d => d.Id));
            // Any requested id the server did not return is treated as deleted. For example, a
            // request for ids 1, 2 and 3 that returns only 1 and 3 removes the job tied to 2.
            var deletedDocIds = requestedDocIds.Except(returnedIds);

            foreach (var deletedDocId in deletedDocIds)
            {
                var jobToRemove = historyJobs.FirstOrDefault(j => j.UploadedDocument?.Id == deletedDocId);
                if (jobToRemove != null)
                {
                    // Remove the upload
                    RemoveJob(jobToRemove.Id, true);
                }
            }

            if (updatedAny)
            {
                SaveHistory();
            }

            return true;
        }
        catch (RequestCancelledException ex)
        {
            // Cancelled requests are logged as warnings rather than errors, and both cases report
            // failure by returning false.
            _logger.Warn(ex, "Failed to update upload history", ex.Reason);
            return false;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to update upload history");
            return false;
        }
        finally
        {
            // The gate is released in finally, so a failed refresh does not block later refreshes.
            _refreshGate.Release();
        }
    }

    /// <summary>
    ///     Removes the specified job from the history and saves the history either immediately or deferred.
    /// </summary>
    /// <returns>True if the job was removed; otherwise, false</returns>
    private bool RemoveJob(Guid jobId, bool deferHistoryUpdate = false)
    {
        UploadJob? removedJob;

        lock (_historyLock)
        {
            // A missing id returns false without saving or raising an event.
            if (!_history.TryRemove(jobId, out removedJob) || removedJob == null)
                return false;

            RecordRemoval(jobId);
            _journaledStatusByJob.Remove(jobId);
        }

        // Immediate saves come from direct removals. Deferred saves come from refreshes, where
        // many removals may happen in a row.
        if (deferHistoryUpdate)
        {
            SaveHistoryDeferred();
        }
        else
        {
            SaveHistory();
        }

        // The removal event is raised only after the save has been issued, outside the lock.
        JobsRemoved?.Invoke(this, new UploadJobsEventArgs([removedJob]));
        return true;
    }

    /// <summary>
    ///     Updates the specified job with the latest account and document information.
    /// </summary>
    /// <param name="job"></param>
    /// <param name="doc"></param>
    /// <returns>True if a job is updated; otherwise, false</returns>
    private async Task<bool> UpdateDocumentInfo(UploadJob job, Core.Domain.Entities.Document doc)
    {
        var updated = false;

        // Each field is compared with the server copy and copied only when it differs, and any
        // difference sets the returned flag.
        if (job.UploadedDocument.Name != doc.Name)
        {
            job.FinalName = doc.Name;
            job.UploadedDocument.Name = doc.Name;
            updated = true;
        }

        if (job.UploadedDocument.Notes != doc.Notes)
        {
            job.Description = doc.Notes;
            job.UploadedDocument.Notes = doc.Notes;
            updated = true;
        }

        // When the document changed account, the account info is refreshed and the directory is
        // resolved under the new account. A missing account or directory throws ArgumentException.
        if (job.UploadedDocument.AccountId != doc.AccountId)
        {
            await UpdateJobAccount(job, doc.AccountId);
            updated = true;
            if (doc.ParentId != null)
            {
                await UpdateJobDirectory(job, doc.AccountId, doc.ParentId.Value);
            }
        }

        if (job.UploadedDocument.NotificationState != doc.NotificationState)
        {
            job.UploadedDocument.NotificationState = doc.NotificationState;
            updated = true;
        }

        if (job.UploadedDocument.IsLocked != doc.IsLocked)
        {
            job.UploadedDocument.IsLocked = doc.IsLocked;
            updated = true;
        }

        if (job.UploadedDocument.IsPendingPayment != doc.IsPendingPayment)
        {
            job.UploadedDocument.IsPendingPayment = doc.IsPendingPayment;
            updated = true;
        }

        if (job.UploadedDocument.IsApproved != doc.IsApproved)
        {
            job.UploadedDocument.IsApproved = doc.IsApproved;
            updated = true;
        }

        if (job.UploadedDocument.IsDisapproved != doc.IsDisapproved)
        {
            job.UploadedDocument.IsDisapproved = doc.IsDisapproved;
            updated = true;
        }

        if (job.UploadedDocument.IsPendingApproval != doc.IsPendingApproval)
        {
            job.UploadedDocument.IsPendingApproval = doc.IsPendingApproval;
            updated = true;
        }

        if (job.UploadedDocument.VoidedAt != doc.VoidedAt)
        {
            job.UploadedDocument.VoidedAt = doc.VoidedAt;
            updated = true;
        }

        if (job.UploadedDocument.PendingPaymentSince != doc.PendingPaymentSince)
        {
            job.UploadedDocument.PendingPaymentSince = doc.PendingPaymentSince;
            updated = true;
        }

        // BillComparer decides whether the bills differ, and the whole bill collection is replaced
        // when they do.
        var billsChanged = !BillComparer.AreEqual(job.UploadedDocument.Bills, doc.Bills);

        if (billsChanged)
        {
            job.UploadedDocument.Bills = doc.Bills;
            updated = true;
        }

        // The signature counts as changed when exactly one side has a request, or when both have
        // one but their SignatureStatus differs. Other fields of the request are ignored in this
        // comparison.
        var sigChanged = job.UploadedDocument.SignatureRequest is null !=
                         doc.SignatureRequest is null ||
                         (job.UploadedDocument.SignatureRequest is not null &&
                          doc.SignatureRequest is not null &&
                          job.UploadedDocument.SignatureRequest.SignatureStatus !=
                          doc.SignatureRequest.SignatureStatus);

        if (sigChanged)
        {
            job.UploadedDocument.SignatureRequest = doc.SignatureRequest;
            updated = true;
        }

        // Covers a move inside the same account, based on the account stored on the document. The
        // new parent is looked up and applied to the job.
        if (doc.ParentId != null
            && job.UploadedDocument.ParentId != doc.ParentId
            && job.UploadedDocument.AccountId == doc.AccountId)
        {
            await UpdateJobDirectory(job, doc.AccountId, doc.ParentId.Value);
            updated = true;
        }

        // A missing TaxReturn counts as a null state, so adding or removing the tax return also
        // replaces it.
        if (job.UploadedDocument.TaxReturn?.PreparationState != doc.TaxReturn?.PreparationState)
        {
            job.UploadedDocument.TaxReturn = doc.TaxReturn;
            updated = true;
        }

        return updated;
    }

    private async Task UpdateJobDirectory(UploadJob job, long accountId, long newDirId)
    {
        // Throws instead of returning false, so a directory the server cannot find fails the
        // refresh that asked for it.
        var directory = await _uploadDocumentStorage.GetDirectory(accountId, newDirId);

        if (directory != null)
        {
            job.UpdateDirectory(directory);
        }
        else
        {
            throw new ArgumentException(
                $"Cannot find a directory by AccountId {accountId} and  DirectoryId {newDirId}");
        }
    }

    private async Task UpdateJobAccount(UploadJob job, long accountId)
    {
        var account = await _uploadDocumentStorage.GetAccount(accountId);
        if (account != null)
        {
            job.UpdateAccountInfo(account.Id, account.FullName);
        }
        else
        {
            throw new ArgumentException(
                $"Cannot find an account by AccountId: {accountId}");
        }
    }

    /// <summary>
    /// Being an event-bus callback, it is async void, and every exception is caught and logged
    /// because none can reach a caller.
    /// </summary>
    private async void OnDocumentMoved(DocumentMovedEvent e)
    {
        try
        {
            var upload = _history.Values.FirstOrDefault(x => x.UploadedDocument?.Id == e.DocumentId);

            // Ignored when no job holds the document or when both the account and the parent
            // already match what the job has.
            if (upload == null || (e.AccountId == upload.AccountId && e.ParentId == upload.UploadedDocument?.ParentId))
                return;

            var account = await _uploadDocumentStorage.GetAccount(e.AccountId);

            // If the account or directory cannot be resolved the handler returns before UpdateJob,
            // so no JobUpdated event or save is issued for this move.
            if (account == null) return;
            upload.UpdateAccountInfo(account.Id, account.FullName);

            if (e.ParentId != null)
            {
                var directory = await _uploadDocumentStorage.GetDirectory(account.Id, e.ParentId.Value);

                if (directory == null) return;
                upload.UpdateDirectory(directory);
            }

            // UpdateJob stores the already changed job object, raises JobUpdated and schedules a
            // deferred save.
            UpdateJob(upload);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to process document moved event in upload history");
        }
    }

    private void OnDocumentRenamed(DocumentRenamedEvent e)
    {
        // Finds the first job whose uploaded document has the event's id. Its name and description
        // are changed in place before UpdateJob republishes it.
        var upload = _history.Values.FirstOrDefault(x => x.UploadedDocument?.Id == e.DocumentId);

        if (upload == null) return;
        upload.FinalName = e.NewNewName;
        upload.Description = e.NewDescription;
        UpdateJob(upload);
    }

    private void OnDocumentRemoved(DocumentRemovedEvent e)
    {
        var upload = _history.Values.FirstOrDefault(x => x.UploadedDocument?.Id == e.Id);

        if (upload == null) return;
        // Uses the immediate-save path of RemoveJob.
        RemoveJob(upload.Id);
    }

    private void OnDirectoryRemoved(DirectoryRemovedEvent e)
    {
        // Every job whose PathIds include the removed directory is removed one at a time. For
        // example, three affected jobs cause three immediate saves and three separate JobsRemoved
        // events.
        var affectedJobs = _history.Values.Where(x => x.PathIds.Contains(e.Id));
        foreach (var job in affectedJobs)
        {
            RemoveJob(job.Id);
        }
    }

    private void SaveHistoryDeferred()
    {
        // The snapshot and sequence are captured together under the lock and then handed to the
        // storage for a later write.
        var (snapshot, sequence) = CaptureHistory();
        _uploadHistoryStorage.SaveDeferred(snapshot, sequence);
    }

    /// <summary>
    ///     Captures the current job list and the sequence of the last journaled change under
    ///     <see cref="_historyLock" />, so a background save persists a state consistent with the one
    ///     that was journaled.
    /// </summary>
    private (IReadOnlyList<UploadJob> Snapshot, long Sequence) CaptureHistory()
    {
        lock (_historyLock)
        {
            // Reading the sequence and copying the values in the same lock means no change can be
            // journaled between the two reads.
            var sequence = _uploadHistoryStorage.LastRecordedSequence;
            return (_history.Values.ToList(), sequence);
        }
    }
    
    /// <summary>
    ///     Determines whether the job has not been journaled yet or was journaled at a different status,
    ///     meaning the change must be journaled. Caller must hold <see cref="_historyLock" />.
    /// </summary>
    private bool WasJournaledAtAnotherStatus(UploadJob job)
    {
        // For example, a job that was never journaled returns true, and a job journaled at its
        // current status returns false.
        return !_journaledStatusByJob.TryGetValue(job.Id, out var status) || status != job.Status;
    }

    /// <summary>
    ///     Journals an upsert for a single job, tracking which status was logged so a status change
    ///     can be detected by <see cref="WasJournaledAtAnotherStatus" />. Fire-and-forget; caller must
    ///     hold <see cref="_historyLock" />.
    /// </summary>
    private void RecordUpsert(UploadJob job)
    {
        RecordUpsert([job]);
    }

    /// <summary>
    ///     Journals a batch of upserts under a single lock, tracking which status was logged for each
    ///     job so that status changes can be detected by <see cref="WasJournaledAtAnotherStatus" />.
    ///     Fire-and-forget; caller must hold <see cref="_historyLock" />.
    /// </summary>
    private void RecordUpsert(IReadOnlyList<UploadJob> jobs)
    {
        // The first argument lists removed ids and the second lists upserted jobs, so an upsert
        // passes an empty removal list.
        _uploadHistoryStorage.RecordChange([], jobs);

        foreach (var job in jobs)
        {
            // Status is tracked per job only after RecordChange, so a later update can be compared
            // with what was last journaled.
            _journaledStatusByJob[job.Id] = job.Status;
        }
    }

    /// <summary>
    ///     Journals a removal for a single job. Fire-and-forget; caller must hold
    ///     <see cref="_historyLock" />.
    /// </summary>
    private void RecordRemoval(Guid jobId)
    {
        RecordRemoval([jobId]);
    }

    /// <summary>
    ///     Journals a batch of removals under a single lock. Fire-and-forget; caller must hold
    ///     <see cref="_historyLock" />.
    /// </summary>
    private void RecordRemoval(IReadOnlyList<Guid> jobIds)
    {
        // A removal passes an empty upsert list. _journaledStatusByJob is cleaned up by the
        // callers, not here.
        _uploadHistoryStorage.RecordChange(jobIds, []);
    }
}
