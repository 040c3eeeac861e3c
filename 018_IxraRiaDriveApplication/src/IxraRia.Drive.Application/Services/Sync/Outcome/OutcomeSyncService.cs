using System.IO;
using IxraRia.Common;
using IxraRia.Common.EventBus;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Observable;
using IxraRia.Common.Tools;
using IxraRia.DataAccess.Caches;
using IxraRia.Drive.Application.Extensions;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;
using IxraRia.Drive.Application.Services.Sync.Outcome.History;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Events;
using IxraRia.Core.Domain.Events.Drive;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Turns local node changes into journaled LocalChange records and hands them to the push worker.
/// It settles the worker's answers back onto the file tree, and on start replays what the journal
/// still holds.
/// </summary>
public sealed class OutcomeSyncService : IOutcomeSyncService
{
    /// <summary>
    /// Attempts each consistent version gets: a single seal committing on the
    /// version right after it is marked consistent leaves nothing to point at.
    /// </summary>
    private const int ContentReferenceAttempts = 3;

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IFileTree _fileTree;
    private readonly FileLocker _fileLocker;
    private readonly IDocumentCache _documentCache;
    private readonly ILocalChangeRepository _localChangeRepository;
    private readonly SyncHistoryService _syncHistory;
    private readonly IOutcomeSyncWorker _outcomeSyncWorker;
    private readonly IEventBus _eventBus;
    private readonly IDocumentVersionStore _versionStore;
    private readonly IAccountTreeAttribution _attribution;
    private readonly IDirectorySyncBackoff _syncBackoff;
    private readonly INodeFactory _nodeFactory;
    private readonly IDocumentTrash _documentTrash;
    private readonly ChangeClaims _changeClaims;
    /// <summary>
    /// Upload and deletion must not reach the server in the order the local
    /// changes were committed: a re-created document and the one it replaced
    /// share a name, and pushing either one first attaches the name's storage
    /// to the wrong document.
    /// </summary>
    private readonly SameNameDeletionHold _sameNameDeletionHold;
    private readonly TempFileChecker _tempFileChecker = new();
    private readonly ValidationService _validationService = new();
    private readonly FileCorruptionChecker _corruptionChecker = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly CancellationToken _stoppingToken;
    private int _disposed;
    private bool _isSyncing;
    public event Action<ISyncWorker>? StateChanged;
    public event EventHandler<NodeSyncEventArgs>? NodeSyncStarting;
    public event EventHandler<NodeSyncEventArgs>? NodeSyncCompleted;

    private bool _isPaused;

    public OutcomeSyncService(IFileTree fileTree,
                              FileLocker fileLocker,
                              IDocumentCache documentCache,
                              ILocalChangeRepository localChangeRepository,
                              SyncHistoryService syncHistory,
                              IOutcomeSyncWorker outcomeSyncWorker,
                              IEventBus eventBus,
                              IDocumentVersionStore versionStore,
                              IAccountTreeAttribution attribution,
                              IDirectorySyncBackoff syncBackoff,
                              INodeFactory nodeFactory,
                              IDocumentTrash documentTrash,
                              ChangeClaims changeClaims,
                              TimeProvider timeProvider)
    {
        _versionStore = versionStore;
        _nodeFactory = nodeFactory;
        _documentTrash = documentTrash;
        _attribution = attribution;
        _syncBackoff = syncBackoff;
        _fileTree = fileTree;
        _fileLocker = fileLocker;
        _outcomeSyncWorker = outcomeSyncWorker;
        _eventBus = eventBus;
        _documentCache = documentCache;
        _localChangeRepository = localChangeRepository;
        _syncHistory = syncHistory;
        _changeClaims = changeClaims;
        // Read once here, because reading Token from a disposed CancellationTokenSource throws.
        // Background walks may still check it after Dispose.
        _stoppingToken = _stopping.Token;
        _sameNameDeletionHold = new SameNameDeletionHold(localChangeRepository, fileTree, documentTrash, fileLocker,
                                                         changeClaims, timeProvider);

        _outcomeSyncWorker.IsSyncingChanged += OnWorkerIsSyncingChanged;
        _outcomeSyncWorker.LocalChangeSyncCompleted += OnWorkerLocalChangeSyncCompleted;
    }

    public bool IsPaused
    {
        get => _isPaused;
        // No event is raised for pausing; callers read the state through GetSyncStatus.
        private set
        {
            if (_isPaused == value)
                return;

            _isPaused = value;
        }
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            if (_isSyncing == value)
                return;

            _isSyncing = value;
            StateChanged?.Invoke(this);
        }
    }

    public async Task PauseAsync(CancellationToken cancellationToken = default)
    {
        _logger.Debug("Pausing outcome sync...");
        IsPaused = true;
        await _outcomeSyncWorker.PauseAsync(cancellationToken);
        _logger.Info("Outcome sync paused", flush: true);
    }

    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        _logger.Debug("Resuming outcome sync...");
        IsPaused = false;
        await _outcomeSyncWorker.ResumeAsync(cancellationToken);
        _logger.Info("Outcome sync resumed", flush: true);
    }

    public SyncServiceStatus GetSyncStatus()
    {
        // Queued or running work shows InProgress even while paused.
        if (_outcomeSyncWorker.IsSyncing || _outcomeSyncWorker.QueuedChangesCount > 0)
            return SyncServiceStatus.InProgress;

        return IsPaused ? SyncServiceStatus.Paused : SyncServiceStatus.Idle;
    }

    public void Dispose()
    {
        // Only the first call tears down; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        // Cancelled before the worker stops, so walks still in flight end. The source is disposed
        // last.
        _stopping.Cancel();
        _outcomeSyncWorker.StopProcessing();
        _outcomeSyncWorker.IsSyncingChanged -= OnWorkerIsSyncingChanged;
        _outcomeSyncWorker.LocalChangeSyncCompleted -= OnWorkerLocalChangeSyncCompleted;
        _stopping.Dispose();
    }

    public Task Run()
    {
        // The journal replay finishes before uncommitted node changes are looked for. The tag
        // comparison in ProcessNotCommittedChanges therefore sees the journal after nodeless
        // changes were dropped and lost nodes revived. ContinueWith runs the second step whatever
        // the first task's outcome.
        return Task.Run(ProcessRemainingCommitsAsync).ContinueWith(ProcessNotCommittedChanges);
    }

    /// <summary>
    /// Returns the id of the change it journaled, or null when the request was skipped or failed.
    /// </summary>
    public Guid? SendToSync(IFileNode node, ChangeTypes changeType)
    {
        _logger.Debug("Sync requested", changeType, node.Path, node.LocalId);

        if (_sameNameDeletionHold.WasTakenOver(node.LocalId)
             && !_fileTree.Exists(node.LocalId))
        {
            _logger.Info("Sync skipped: a document re-created under this one's name has taken its identity over.",
                         changeType, node.Path, node.LocalId, flush: true);
            return null;
        }

        if (changeType == ChangeTypes.Content && node is DocumentNode docNode && IsContentSyncInProgress(docNode))
        {
            if (HasPendingUploadChange(docNode.LocalId))
            {
                _logger.Warn("Sync skipped: Content sync already in-progress.", docNode.Path);
                return null;
            }

            // The content marker outlived its upload: the journal was rebuilt
            // without that change (dropped as outdated, or reset on startup)
            // yet the separate mark survived, so nothing can be waiting for it
            // to clear — re-arming is how it would ever drain.
            _logger.Warn("Content sync marked in-progress with no journaled change; resetting the stale marker.",
                         docNode.Path, docNode.LocalId);
            docNode.InSyncWriteTime = default;
        }

        if (_tempFileChecker.IsTemp(node) && !IsDeletionOfTempNamedDocumentAwaitingItsFirstUpload(node, changeType))
        {
            _logger.Warn("Sync skipped: Temp file detected.", changeType, node.Path, node.LocalId);
            node.LocalChanges = ChangeTypes.None;
            _fileTree.PropagateChangesUp(node.Path);
            _fileTree.PersistNode(node);
            return null;
        }

        if (node is IDocumentNode documentNode)
        {
            if (IsRenameOrMoveFromTempFile(documentNode, changeType))
                return HandleRenameFromTempFile(documentNode, changeType);

            if (WasSettledWithItsMoveOutOfATempName(documentNode, changeType))
            {
                _logger.Debug("Sync skipped: settled with the move out of the temp name",
                    changeType, documentNode.Path, documentNode.LocalId);

                ReleaseContentSkippedUnderTempName(documentNode, changeType);
                return null;
            }

        }

        // Precondition for every caller: the flag being synced must already be set on the node.
        // The callers that arm content set it just before calling.
        if (!node.LocalChanges.HasFlag(changeType))
            throw new InvalidOperationException($"Node.LocalChanges '{node.LocalChanges}' does not have changeType '{changeType}' that was requested to sync.");

        Guid? changeId = CommitChange(node, changeType);
        if (node is IDocumentNode sent) ReleaseContentSkippedUnderTempName(sent, changeType);

        return changeId;
    }

    /// <summary>
    /// True while the promoted version has no change in flight: the local
    /// bytes are ahead of everything committed, and nothing else will push
    /// them.
    /// </summary>
    public bool HasUnpublishedContentChange(IDocumentNode document)
    {
        if (!document.LocalChanges.HasFlag(ChangeTypes.Content))
            return false;

        if (document.HasStagedContent) return false;

        if (document.HasPendingSeal) return false;

        if (document.LastWriteTime == default) return false;

        // The tag folds in name, cloud parent and write time. After a rename or move, the earlier
        // content record no longer matches, so the content counts as unpublished again.
        string changeTag = LocalChange.CreateTag(ChangeTypes.Content, document.Name, document.CloudParentId,
                                                 document.LastWriteTime);

        // The same version can serve changes whose tags never met: cloning the
        // server's version for a rename uploads nothing new, and sealing a
        // version after its server twin already exists commits the same commit
        // the deduplicated push returns — one record per commit, one ack per
        // record. The lagging side of a twin pair keeps the ack of the
        // promoted one, so its own tag may have no record at all. The
        // genuinely divergent racer always records the tag it uploaded: the
        // server keeps the first version of a parent commit it sees.
        return
            !_localChangeRepository.GetAll().Any(c => c.LocalId == document.LocalId && c.Tag == changeTag);
    }

    private bool IsStagedWithNoSealedVersion(IFileNode node) => node is DocumentNode document && document.HasStagedContent &&
                                                                _versionStore.GetCurrentVersionId(document.LocalId) is null;

    private Guid? CommitChange(IFileNode node, ChangeTypes changeType, LocalChange? placeTakenOver = null)
    {
        try
        {
            // The tree is saved before any check, so a skipped change still leaves its flags
            // persisted up the tree.
            _fileTree.PropagateChangesUp(node.Path);
            _fileTree.Save();

            // Withdraw while the claim this change just made still points at it — once
            // recorded, the change belongs to the push worker and can no longer be reclaimed.
            if (changeType == ChangeTypes.Deleted) WithdrawUploadsHeldForSameNameDeletion(node);

            if (!ShouldSync(node, changeType))
            {
                _logger.Trace("Sync skipped", changeType, node.Path, node.LocalId);
                return null;
            }

            // A directory moving out from under a deferred content change can be what
            // finally gives that change a cloud parent to travel to.
            ReleaseChangesDeferredForCloudParent(node, changeType);

            // Content its own version has not reached yet: recording the change now would
            // point its bytes at a version that does not exist, and the node stays unsynced.
            if (changeType == ChangeTypes.Content && IsStagedWithNoSealedVersion(node))
            {
                _logger.Debug("Sync deferred: the content is staged and not sealed yet.",
                              node.Path, node.LocalId);
                return null;
            }

            // ShouldSync has already rejected nodes with no account or cloud parent, so
            // CreateChange's preconditions hold here.
            LocalChange change = CreateChange(node, changeType);

            // The restore settles the rename/move this document already made by parking
            // its old place — that change survives the content push, so the server reads
            // the move back while the content lands, and the name of the file this
            // document took over in the folder takes back its own place.
            if (placeTakenOver is not null)
            {
                change.OldPath = placeTakenOver.OldPath;
                change.OldParentId = placeTakenOver.OldParentId;
                change.OldAccountId = placeTakenOver.OldAccountId;
            }

            // Taking over a namesake's identity wins over the name match in RefreshCloudId.
            if (node is DocumentNode document && !TryTakeOverIdentityOfNamesake(document, change))
                RefreshCloudId(document, change);

            // The node is persisted with any Cloud ID it was just given before the change is
            // journaled.
            _fileTree.PersistNode(node);

            _localChangeRepository.Add(change);

            // Journaled but not handed on: no start event and no history until a Cloud ID arrives.
            if (IsAwaitingCloudId(change))
            {
                _logger.Debug("Sync skipped: change is awaiting CloudId; will be released after first Content sync.",
                              change.Type, node.Path, node.LocalId);
                return change.ChangeId;
            }

            if (IsAwaitingDescendantDeletions(change))
            {
                OnNodeSyncStarting(node, changeType);

                // The directory deletion is reported and recorded in the history now.
                // ReleaseDeletionsAwaitingDescendants later enqueues it directly and does neither.
                _syncHistory.AddRecord(node, change);

                _logger.Debug("Sync deferred: deletions of this directory's descendants are still pending.",
                              change.Type, node.Path, node.LocalId);
                return change.ChangeId;
            }

            OnNodeSyncStarting(node, changeType);

            if (node is DocumentNode && change.Type == ChangeTypes.Content)
                PublishDriveUploadCommitted(change);

            // Stamped before the hold check, so a held upload also counts as in progress.
            // IsContentSyncInProgress turns true, and a second content request is skipped while
            // the first is journaled.
            UpdateSyncTimestamp(node, change);

            // Held out of the worker: the server may not yet have let go of the name a
            // document takes over from the one moving out of this same commit, and
            // reading the branch's deletions before then would destroy it.
            if (_sameNameDeletionHold.TryHold(change))
            {
                _logger.Info("Sync held: a document of the same name is still being deleted on the server.",
                             node.Path, node.LocalId, flush: true);
                return change.ChangeId;
            }

            EnqueueChangeSync(node, change);
            _outcomeSyncWorker.StartProcessing();

            return change.ChangeId;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Send to sync failed.", changeType, node.Path, node.LocalId);
        }

        return null;
    }

    /// <summary>
    /// True once UpdateSyncTimestamp has copied LastWriteTime into InSyncWriteTime. Any later write
    /// moves LastWriteTime on and ends it. Example: content pushed at 10:00 and edited at 10:05 is
    /// no longer in progress, so the newer content is sent.
    /// </summary>
    private bool IsContentSyncInProgress(DocumentNode docNode) =>
        docNode.ContentState == ContentSyncStates.ChangedLocally &&
        docNode.InSyncWriteTime == docNode.LastWriteTime;

    private void UpdateSyncTimestamp(IFileNode node, LocalChange change)
    {
        if (node is DocumentNode { } docNode &&
            change.Type == ChangeTypes.Content)
            docNode.InSyncWriteTime = docNode.LastWriteTime;
    }

    /// <summary>
    /// Every change reaches the history — the Updates view is an activity block keyed by
    /// <see cref="SyncHistoryItem.CloudId"/>, so a file's block is the one showing its rename,
    /// move, and content updates. The records it projects out are <see cref="SyncHistoryItem.IsNewLocal"/>,
    /// which is exactly what a new local change is.
    /// </summary>
    private void EnqueueChangeSync(IFileNode node, LocalChange localChange)
    {
        if (!localChange.IsNewLocal)
            _syncHistory.AddRecord(node, localChange);

        HandOverToTheWorker(localChange);
    }

    /// <summary>
    /// Records the handoff first: the worker's answer can only ever clear this node
    /// if the record is already there.
    /// </summary>
    private void HandOverToTheWorker(LocalChange change)
    {
        _sameNameDeletionHold.NoteHandedOver(change);

        try
        {
            _outcomeSyncWorker.Enqueue(change);
        }
        catch
        {
            // Handed to the worker, so its answer will come — drained or failed.
            _sameNameDeletionHold.NoteAnswered(change.ChangeId);
            throw;
        }
    }

    /// <summary>
    /// Uses <see cref="LocalChange.Sequence"/> for ordering and <see cref="LocalChange.CommittedAt"/> only for history.
    /// </summary>
    private LocalChange CreateChange(IFileNode node, ChangeTypes changeType)
    {
        // Preconditions: a non-zero account and a cloud parent.
        node.AccountId.ThrowIfArgumentIs(0);
        ArgumentNullException.ThrowIfNull(node.CloudParentId);

        try
        {
            LocalChange change = new()
            {
                Type = changeType,
                CloudId = node.CloudId,
                CloudParentId = node.CloudParentId.Value,
                Name = node.Name,
                CommittedAt = DateTime.Now,
                Sequence = _localChangeRepository.NextSequence(),
                LocalId = node.LocalId,
                IsDocument = node.IsDocument,
                AccountId = node.AccountId,
                NodePath = node.Path,
                OldPath = node.OldPath,
                OldParentId = node.OldParentId,
                OldAccountId = node.OldAccountId,
                CloudUpdatedAt = node.CloudUpdatedAt
            };

            if (node is DocumentNode document)
            {
                change.CloudBlobId = document.BlobId;

                if (changeType == ChangeTypes.Content)
                {
                    // Throws when no version can be referenced. Nothing is journaled then, and
                    // CommitChange returns null.
                    ReferenceContentToUpload(document, change);
                    change.ContentWriteTime = document.LastWriteTime;
                    change.Size = document.Size;
                }
            }

            return change;
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(CreateChange), node.Path, node.LocalId, changeType);
            throw;
        }
    }

    /// <summary>
    /// Pins the version the change will read, retrying when one of three races
    /// strands the reference with nothing to point at: the version lost its
    /// last holder between the read and the reference, it was swapped
    /// underneath the reference, or a single seal committed on the version
    /// right after it was marked consistent — after which no sealer notices
    /// this lone reference is the one
    /// that has gone stale.
    /// </summary>
    private void ReferenceContentToUpload(DocumentNode document, LocalChange change)
    {
        // A null current version at any attempt, or three refused references, both end in the
        // exception below.
        for (int attempt = 1; attempt <= ContentReferenceAttempts; attempt++)
        {
            string? versionId = _versionStore.GetCurrentVersionId(document.LocalId);
            if (versionId is null)
                break; // nothing consistent to reference — the legacy flat copy is all there is

            // A refused reference re-reads the current version, which may have changed meanwhile.
            if (!_versionStore.TryAddOutcomeReference(document.LocalId, versionId, change.ChangeId))
                continue;

            change.ContentVersionId = versionId;
            change.BlobPath = _versionStore.GetVersionPath(document.LocalId, versionId);
            return;
        }

        throw new InvalidOperationException($"No content version to upload for '{document.Path}' ({document.LocalId}).");
    }

    /// <summary>
    /// If that exist document cloudId is null was created and data files is restored, we need update cloudId by server document name match
    /// </summary>
    private void RefreshCloudId(DocumentNode document, LocalChange change)
    {
        ArgumentNullException.ThrowIfNull(document.CloudParentId);

        // It already exist on Server and has cloud id
        if (document.CloudId != null)
            return;

        if (document.CloudParentId is null)
            throw new InvalidOperationException("Document has not parent id.");

        // There can be documents with same name
        Document? serverDocument = _documentCache
            .GetAllInDirectory(document.AccountId, document.CloudParentId.Value)?
            .FirstOrDefault(x => x.Name == document.Name);

        if (serverDocument is null)
            return;

        // A server document this client is deleting is not adopted.
        IReadOnlySet<LocalChange> changes = _localChangeRepository.GetChanges(serverDocument.Id, isDirectory: false);

        bool hasDeletionChange = changes.Any(x => x.Type == ChangeTypes.Deleted);

        // If we found deletion change for server document, we will not restore cloudId for currentDocument
        if (hasDeletionChange)
            return;

        _fileTree.SetCloudId(document, serverDocument.Id);
        change.CloudId = serverDocument.Id;
    }

    /// <summary>
    /// Content that also has lost its file has nothing left to send; the node goes back
    /// to waiting for a content scan that can still find it.
    /// </summary>
    private void DropLostContentChange(DocumentNode document)
    {
        document.LocalChanges &= ~ChangeTypes.Content;
        document.ContentState &= ~ContentSyncStates.ChangedLocally;

        // The document exists nowhere: dropping the only recorded reason it
        // has does not clear the problem.
        if (document.IsNewLocal)
        {
            document.ContentState |= ContentSyncStates.Error;
            document.Error = "FILE_NOT_FOUND";
        }

        _fileTree.PropagateChangesUp(document.Path);
        _fileTree.PersistNode(document);
    }

    /// <summary>
    /// Takes the server's word for it that the content is there: the recorded error
    /// was about the file, and the file is back.
    /// </summary>
    private void ClearLostContentError(DocumentNode document)
    {
        // Only the lost-file error is cleared; other errors stay.
        if (document.Error != "FILE_NOT_FOUND")
            return;

        document.ContentState &= ~ContentSyncStates.Error;
        document.Error = null;
    }

    /// <summary>
    /// The mark lasts until the parked content changes or the server stops
    /// answering for the version it refused.
    /// </summary>
    private bool TryReleaseRefusedVersionMark(DocumentNode document)
    {
        string? refused = document.RejectedContentVersionId;

        // The mark stays while the refused version is still current or any journaled upload still
        // carries it.
        if (refused is null || document.CurrentVersionId == refused ||
            HasPendingUploadOf(document.LocalId, refused))
            return false;

        _logger.Info("A new version replaces the one the server refused.", document.Path, document.LocalId,
                     flush: true);
        document.RejectedContentVersionId = null;
        return true;
    }

    /// <summary>
    /// The node stops standing for the pushed document the moment its upload
    /// simply stops — identity transferred to a settling original, identity on
    /// a document now somewhere else entirely, or lost to the answer that
    /// settled it. Its own reply then belongs to nobody's push.
    /// </summary>
    private bool HasStoppedBeingThePushedDocument(IFileNode node, LocalChange change, long? resultCloudId)
    {
        // A change that carried a Cloud ID compares it with the node's. Otherwise, only a content
        // push from a non-temp name counts, made by a node now under a temp name, when another
        // node holds that name with no Cloud ID or with the one just returned.
        if (change.CloudId is { } pushedCloudId)
            return node.CloudId != pushedCloudId;

        return change.Type == ChangeTypes.Content &&
               node.IsDocument &&
               _tempFileChecker.IsTempFilePath(node.Path) &&
               !_tempFileChecker.IsTempFilePath(change.NodePath) &&
               _fileTree.TryGetDocument(change.NodePath, out IDocumentNode? atTheNameBack) &&
               atTheNameBack.LocalId != node.LocalId &&
               (atTheNameBack.CloudId is null || atTheNameBack.CloudId == resultCloudId);
    }

    private void OnWorkerIsSyncingChanged(object? sender, EventArgs e)
    {
        IsSyncing = _outcomeSyncWorker.IsSyncing;
        _logger.InfoCallerName(IsSyncing);
    }

    private void OnWorkerLocalChangeSyncCompleted(object? sender, LocalChangeSyncCompletedEventArgs e)
    {
        // The hold learns of the answer before any outcome handler or release below reads its
        // state.
        _sameNameDeletionHold.NoteAnswered(e.OriginChange.ChangeId);

        // Exactly one handler runs, and a sync error wins over an outdated result.
        if (e.HasSyncError)
            OnChangeSyncError((e.OriginChange, e.ErrorSolution));
        else if (e.IsOutdated)
            OnChangeOutdated(e.OriginChange);
        else
            OnChangeSynced((e.OriginChange, e.ProcessedChange, e.PushResult));

        // Uploads held for a same-name deletion go out before the deletions held behind uploads.
        ReleaseUploadsNoLongerAwaitingSameNameDeletion();
        ReleaseDeletionsNoLongerBehindUploadsOfTheirName();
        // Runs after the outcome handler, which is where the journal drops the origin change.
        ForgetClaimOfTheSubstitutedChange(e);
        ReleaseListingsHeldForPush(e.OriginChange.NodePath);

        // The completion event fires only for a node still in the tree.
        if (!_fileTree.TryGetNode(e.OriginChange.LocalId, out IFileNode? node))
            return;

        OnNodeSyncCompleted(node, e.OriginChange.Type);
    }

    /// <summary>
    /// Listings were held off while the push ran; they may now account for the document
    /// that push just carried to the server. The walk cannot tell which ancestor still
    /// needs the listing and which is already settled.
    /// </summary>
    private void ReleaseListingsHeldForPush(string nodePath)
    {
        // Every ancestor directory is released, and ancestors that are not directories in the tree
        // are skipped.
        foreach (string parentPath in nodePath.GetParentDirectories())
        {
            if (_fileTree.GetNode(parentPath) is not DirectoryNode directory)
                continue;

            _syncBackoff.ReleaseHeldForPush(directory);
        }
    }

    /// <summary>
    /// Lets the sync that runs after this push claim the tree move the push is about
    /// to cause: the tree sees a same-document echo of what just happened, and its
    /// report would otherwise be discarded as one of this service's own.
    /// </summary>
    private void ClaimTheTreeMoveThisPushCauses(LocalChange change, PushResult result)
    {
        // An outdated push caused no move, so nothing is attributed.
        if (result.IsOutdated)
            return;

        // The push landed on a document the committed tree already held: the
        // change is not attributed to this service's own moves.
        if (result.AttachedToExistingDocument)
        {
            _attribution.RecordForeignChange(change.AccountId);
            return;
        }

        // The server's parent wins over the one the change asked for, and 0 means none. Example: a
        // move from parent 10 to 20 records own changes on 20 and on 10, the latter under the old
        // account when one is set. A push that stays in 20 records 20 only.
        long toParent = result.CloudParentId is { } cloudParentId ? cloudParentId : change.CloudParentId;
        if (toParent != 0) _attribution.RecordOwnChange(change.AccountId, toParent);

        if (change.OldParentId is { } fromParent &&
            fromParent != toParent)
        {
            _attribution.RecordOwnChange(change.OldAccountId ?? change.AccountId, fromParent);
        }
    }

    /// <summary>
    /// Event handler called when change is synced with Server.
    /// </summary>
    private void OnChangeSynced((LocalChange originChange, LocalChange processedChange, PushResult pushResult) args)
    {
        try
        {
            (LocalChange? originChange, LocalChange? processedChange, PushResult? result) = args;
            _logger.Info("Change synced.", originChange.Type, processedChange.Type, originChange.NodePath,
                         originChange.LocalId, flush: true);

            // Claimed before the node lock is taken and before the tree is touched.
            ClaimTheTreeMoveThisPushCauses(processedChange, result);

            using IDisposable _ = _fileLocker.WriteLock(processedChange.LocalId);

            if (!_fileTree.TryGetNode(processedChange.LocalId, out IFileNode? node))
            {
                if (originChange.Type != ChangeTypes.Deleted)
                {
                    _logger.Warn("Node not found in the file tree on sync completion", originChange, processedChange);
                }

                // Given their Cloud ID before the change leaves the journal, pushed after.
                IReadOnlyList<LocalChange> grantedDeletions = GiveCloudIdToDeletedChangesAwaitingIt(processedChange.LocalId, result);
                RemoveFromJournal(originChange.ChangeId);
                PushDeletedChangesGivenTheirCloudId(grantedDeletions);

                // Content references are released even when the node is gone.
                DeleteOutcomeChangeBlobsIfExist(originChange, processedChange);
                ReleaseDeletionsAwaitingDescendants(originChange);
                return;
            }

            // The change leaves the journal before the node is updated. An exception in the steps
            // below is logged by the catch, and the change does not come back.
            RemoveFromJournal(originChange.ChangeId);
            DeleteOutcomeChangeBlobsIfExist(originChange, processedChange);

            // Taken before the switch, because completing the change can give the node a Cloud ID.
            // The comparison has to be against the node as it stood when the answer arrived.
            bool stoppedBeingThePushedDocument = HasStoppedBeingThePushedDocument(node, processedChange, result.CloudId);

            switch (processedChange.Type)
            {
                case ChangeTypes.Created:
                    CompleteCreatedSync(node, processedChange, result);
                    // The completion above has given the node its Cloud ID before the changes
                    // waiting for it are released.
                    ReleaseChangesAwaitingCloudId(node, result);
                    break;
                case ChangeTypes.Content:
                    CompleteContentSync(node, processedChange, result, stoppedBeingThePushedDocument);
                    // Other nodes' deletions of the adopted document are retired before this
                    // node's held changes go out.
                    RetireDeletionsOfTheDocumentAdopted(processedChange, result);
                    ReleaseChangesAwaitingCloudId(node, result);
                    break;
                case ChangeTypes.Moved:
                    CompleteMovedSync(node, processedChange, result);
                    break;
                case ChangeTypes.Renamed:
                    CompleteRenamedSync(node, processedChange);
                    break;
                case ChangeTypes.Deleted:
                    ReleaseDeletionsAwaitingDescendants(originChange);
                    break;
                default:
                    // Caught below and logged; the change has already left the journal.
                    throw new ArgumentOutOfRangeException();
            }

            // The skip is about this document, not about this change: any change
            // of a node that has stopped standing for the pushed document answers
            // with its own push's facts, which the other document's events keep.
            if (!stoppedBeingThePushedDocument)
                node.CloudUpdatedAt = args.pushResult.CloudUpdatedAt;

            if (node.CloudId.HasValue)
            {
                DateTime committedAt = result.CloudUpdatedAt == default
                    ? DateTime.Now // pushes that carry no cloud timestamp
                    : result.CloudUpdatedAt;

                _syncHistory.AddRecord(node, processedChange, committedAt);
            }

            // Any success clears the node's error, whatever change type made it.
            node.Error = null;

            _logger.Trace("Synced", originChange.ToDetailedLog(), node.ToDetailedLog(), result.ToDetailedLog());

            _fileTree.PropagateChangesUp(node.Path);
            _fileTree.PersistNode(node);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Change sync failed", args);
        }
        finally
        {
            LogRemainingChanges();
        }
    }

    private void LogRemainingChanges()
    {
        int queued = _outcomeSyncWorker.QueuedChangesCount;
        int committed = _localChangeRepository.GetAll().Count();

        _logger.Trace($"Remaining changes: queued: {queued}, committed: {committed}.");
    }

    /// <summary>
    /// Completes the sync of a change of type <see cref="ChangeTypes.Created"/>.
    /// </summary>
    /// <param name="node">Local file tree node to complete the sync to</param>
    /// <param name="change">Local journal change record that was created and synced</param>
    /// <param name="result">Server side sync process result</param>
    /// <param name="syncChildren">
    /// Whether to send <paramref name="node"/>'s children to sync in the background.
    /// </param>
    /// <exception cref="InvalidOperationException">If change's <see cref="LocalChange.Type"/> differs to <see cref="ChangeTypes.Created"/></exception>
    /// <exception cref="ArgumentNullException">If response's CloudId is <see langword="null"/></exception>
    private void CompleteCreatedSync(IFileNode node, LocalChange change, PushResult result, bool syncChildren = true)
    {
        change.Type.ThrowIfArgumentNot(ChangeTypes.Created);
        result.CloudId.ThrowIfArgumentIs(null);

        node.LocalChanges &= ~ChangeTypes.Created;

        switch (node)
        {
            case DirectoryNode directory:
                result.CloudId.ThrowIfArgumentIs(null);
                _fileTree.SetCloudId(node, result.CloudId);

                // Not on a shutdown's walk: the background task would fight with the worker
                // over the tree and the inventory it is about to persist — and nothing of it
                // would outlive the process.
                if (syncChildren)
                    Task.Run(() => SendChildrenToSync(directory, _stoppingToken), _stoppingToken);
                break;
            default:
                throw new Exception("Create event sync is not supported for documents");
        }
    }

    /// <summary>
    /// Re-evaluates each child component then sends it to the queue for syncing
    /// </summary>
    private void SendChildrenToSync(DirectoryNode directory, CancellationToken stopping)
    {
        try
        {
            directory.CloudId.ThrowIfArgumentIs(null);
            IReadOnlyList<IFileNode> children = _fileTree.GetChildren(directory.Path);

            // Crucial when the Created was not persisted with child's ParentId
            // (e.g., race/crash before persist). Keeps ShouldSync accurate.
            UpdateParentId(directory, children);

            _logger.Trace("Sending children to sync", directory);

            foreach (IFileNode child in children)
            {
                // The task outlives the worker tick that started it: a shutdown
                // stops the walk here.
                if (stopping.IsCancellationRequested)
                    break;

                using IDisposable _ = _fileLocker.WriteLock(child);
                // Each flag of the child is sent separately under the child's lock. A directory
                // child's own Created completion walks its children in turn.
                foreach (ChangeTypes type in child.LocalChanges.FlagsToArray())
                    SendToSync(child, type);
            }
        }
        catch (OperationCanceledException e) when (stopping.IsCancellationRequested)
        {
            _logger.Debug("Stopped sending children to sync: the service is stopping.", directory, e.Message);
        }
        catch (ObjectDisposedException e) when (stopping.IsCancellationRequested)
        {
            // A dispose that raced the token's cancellation: both become the
            // same ending — this is the shutdown's half of the exchange.
            _logger.Warn("Stopped sending children to sync: the file tree is disposed.", directory, e.Message);
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(SendChildrenToSync), directory);
        }
    }

    private void UpdateParentId(DirectoryNode directory, IReadOnlyList<IFileNode> children)
    {
        foreach (IFileNode child in children)
            child.CloudParentId = directory.CloudId;
    }

    /// <summary>
    /// Completes the sync of a change of type <see cref="ChangeTypes.Renamed"/> by updating the change's
    /// <see cref="IFileNode.LocalChanges"/> flags, if the change is the last committed change for that node.
    /// </summary>
    /// <param name="localNode">The local node to complete the sync to</param>
    /// <param name="localChange">The change that was synced</param>
    private void CompleteRenamedSync(IFileNode localNode, LocalChange localChange)
    {
        // Cleared only when the pushed name is still the node's name. A rename made while this one
        // was in flight keeps the flag for its own change.
        if (localNode.Name == localChange.Name)
            localNode.LocalChanges &= ~ChangeTypes.Renamed;
    }

    private void CompleteMovedSync(IFileNode localNode, LocalChange localChange, PushResult result)
    {
        if (result.IsOutOfSync)
        {
            ProcessMoveNodeRollback(localNode, localChange);
            return;
        }

        // Same rule for moves: a later move to another parent keeps the flag.
        if (localNode.CloudParentId == localChange.CloudParentId)
            localNode.LocalChanges &= ~ChangeTypes.Moved;
    }

    /// <summary>
    /// Completes the sync of a change of type <see cref="ChangeTypes.Content"/> by updating the change's
    /// <see cref="IFileNode.LocalChanges"/> flags, if the change is the last committed change for that node.
    /// </summary>
    /// <exception cref="InvalidDataException">If the node is not a document</exception>
    /// <param name="localNode">The local node to complete the sync to</param>
    /// <param name="localChange">The change that was synced</param>
    /// <param name="result">The result of the push request.</param>
    /// <param name="stoppedBeingThePushedDocument">
    /// The node no longer stands for the document this push carried — its
    /// content moved to the node settling its deleted original, or its
    /// identity followed that node to the name it left — so the document's
    /// identity and version belong to another node's push and are left alone.
    /// </param>
    private void CompleteContentSync(IFileNode localNode, LocalChange localChange, PushResult result,
                                     bool stoppedBeingThePushedDocument)
    {
        if (localNode is DocumentNode localDocument)
        {
            // Only the content that was pushed clears the flags. A write made after the change was
            // created leaves Content and ChangedLocally set, so the newer bytes go out.
            if (localChange.ContentWriteTime == localDocument.LastWriteTime)
            {
                localDocument.LocalChanges &= ~ChangeTypes.Content;
                localDocument.LocalChanges &= ~ChangeTypes.Created;  // Created implies Content

                localDocument.ContentState &= ~ContentSyncStates.ChangedLocally;

                localDocument.InSyncWriteTime = default;

                if (stoppedBeingThePushedDocument)
                {
                    // The push carried this node's content: the document — name, place
                    // and a renamed-away version's own identity — answered for the node
                    // settling the deleted original, so none of it is this node's to record.
                    _logger.Info("Upload finished for a node that no longer stands for the uploaded document; its identity is left off the node",
                                 localDocument.Path, localChange.NodePath, result.CloudId, flush: true);
                }
                else
                {
                    _fileTree.SetCloudId(localDocument, result.CloudId);
                    localDocument.BlobId = result.BlobId;
                }
                return;
            }

            return;
        }

        throw new InvalidDataException("Content type sync is allowed only for documents");
    }

    /// <summary>
    /// Called with the result of a push request that was decided as outdated.<br/>
    /// Removes the change from the local change repository.<br/>
    /// </summary>
    private void OnChangeOutdated(LocalChange change)
    {
        try
        {
            _logger.Info("Change processed as outdated.", change.Type, change.NodePath, change.LocalId, flush: true);

            using (_fileLocker.WriteLock(change.LocalId))
            {
                if (_fileTree.TryGetNode(change.NodePath, out IFileNode? node))
                    _logger.Trace("Found node for outdated change", change.Type, change.NodePath, change.LocalId);

                _logger.Trace("Dropping outdated change", change.ToDetailedLog(), node?.ToDetailedLog());

                RemoveFromJournal(change.ChangeId);
                DeleteOutcomeChangeBlobIfExist(change);

                // The outdated change may have been the upload the node's held changes were
                // waiting on. When the node is gone, those changes are dropped.
                DropUnreleasableHeldChanges(change.LocalId);

                // Removes the history record added when the deletion was committed, matched by
                // Cloud ID, type and commit time.
                if (change.Type == ChangeTypes.Deleted && change.CloudId is { } cloudId)
                    _syncHistory.RemoveRecord(cloudId, ChangeTypes.Deleted, change.CommittedAt);
            }

            // Runs outside the node lock, once the journal no longer holds the change.
            ReleaseDeletionsAwaitingDescendants(change);
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(OnChangeOutdated), change);
        }
        finally
        {
            LogRemainingChanges();
        }
    }

    /// <summary>
    /// Every answered change leaves the journal through here, so the withdrawal
    /// claim it may still hold leaves with it — a held claim nothing left to
    /// contend for is the tally of a change that withdrawal can no longer remove.
    /// </summary>
    private void RemoveFromJournal(Guid changeId)
    {
        _localChangeRepository.Remove(changeId);
        _changeClaims.Forget(changeId);
    }

    /// <summary>
    /// A claim names the change the worker picked up, and an answer settles
    /// whatever still lives under that identity. The claim of a substituted
    /// change is forgotten only once the journal no longer holds it.
    /// </summary>
    private void ForgetClaimOfTheSubstitutedChange(LocalChangeSyncCompletedEventArgs e)
    {
        // When nothing was substituted, there is no second claim to forget.
        if (ReferenceEquals(e.ProcessedChange, e.OriginChange))
            return;

        // A substituted change still in the journal keeps its claim.
        if (!_localChangeRepository.TryGetById(e.ProcessedChange.ChangeId, out _))
            _changeClaims.Forget(e.ProcessedChange.ChangeId);
    }

    /// <summary>
    /// Releases the content references of the answered change and, when the worker
    /// pushed a different change for it, of that one too.
    /// </summary>
    private void DeleteOutcomeChangeBlobsIfExist(LocalChange originChange, LocalChange processedChange)
    {
        DeleteOutcomeChangeBlobIfExist(originChange);
        if (!ReferenceEquals(originChange, processedChange))
        {
            DeleteOutcomeChangeBlobIfExist(processedChange);
        }
    }

    private void DeleteOutcomeChangeBlobIfExist(LocalChange localChange)
    {
        // Releases only this change's own reference; sibling changes and the version itself are untouched.
        if (localChange.ContentVersionId is null)
        {
            _logger.Trace($"Change '{localChange.ChangeId}' references no content version. Skipped.");
            return;
        }

        _versionStore.RemoveOutcomeReference(localChange.LocalId, localChange.ChangeId);
    }

    /// <summary>
    /// Settles a push the server refused because of the content itself: the
    /// journaled change is answered and released — with its own reference —
    /// while the refused content stays untouched, and the node parks on that
    /// version: the server refused it, and nothing on the node is owed until
    /// the content changes.
    /// </summary>
    /// <remarks>
    /// When the node has already moved on to another version the parking is
    /// skipped, and the refusal mark is released if nothing still uploads the
    /// refused version.
    /// </remarks>
    private void SettleRejectedContent(LocalChange journaledChange, LocalChange refusedChange, string refusedVersionId)
    {
        bool parked = false;

        using (_fileLocker.WriteLock(refusedChange.LocalId))
        {
            DocumentNode? document = _fileTree.TryGetNode(refusedChange.LocalId, out IFileNode? node)
                ? node as DocumentNode
                : null;

            if (document is not null)
            {
                // Compare-and-set under the content lock the promotion itself
                // holds: a version sealed between the rejection arriving and
                // this read would otherwise be parked as if the server had
                // refused it.
                parked = ParkRejectedContent(document, refusedVersionId);

                if (parked)
                {
                    // Persisted only when parked; otherwise nothing on the node has changed yet.
                    _fileTree.PropagateChangesUp(document.Path);
                    _fileTree.PersistNode(document);
                }
            }

            // The journaled change is answered whether or not the document was parked.
            RemoveFromJournal(journaledChange.ChangeId);
            DeleteOutcomeChangeBlobsIfExist(journaledChange, refusedChange);

            DropHeldChangesNothingWillRelease(refusedChange.LocalId);

            // A new version replaced the refused one while the push was in flight:
            // the refusal retires with it — unless a newer upload of that version
            // is still on its way, and the mark is all that tells the next sync the
            // version is not the node's equal.
            if (!parked && document is not null && TryReleaseRefusedVersionMark(document))
                _fileTree.PersistNode(document);
        }

        _logger.Warn(
            parked
                ? "The server refused the content; the document stays on it until it changes."
                : "The server refused the content; a newer version is already pending.",
            refusedChange.NodePath, refusedChange.LocalId, refusedVersionId);

        // Published outside the lock, under the refused change's own id, which can differ from the
        // journaled one.
        _eventBus.Publish(new DriveUploadFailed(
            refusedChange.ChangeId,
            refusedChange.CloudParentId,
            refusedChange.Name,
            refusedChange.NodePath,
            "CONTENT_REJECTED"));
    }

    /// <summary>
    /// Parks the document on the refused version, unless the document has meanwhile
    /// moved on to another one.
    /// </summary>
    internal static bool ParkRejectedContent(DocumentNode document, string refusedVersionId)
    {
        bool parked = false;

        document.UpdateUnderContentLock(() =>
        {
            // A newer version is current, so nothing is parked.
            if (document.CurrentVersionId != refusedVersionId)
                return;

            document.RejectedContentVersionId = refusedVersionId;
            document.ContentState |= ContentSyncStates.ValidationError;
            document.Error = "CONTENT_REJECTED";
            // Clearing InSyncWriteTime ends the in-progress mark for this content.
            document.InSyncWriteTime = default;
            parked = true;
        });

        return parked;
    }

    /// <summary>
    /// Held changes wait on a Cloud ID the worker only gives back through a successful push.
    /// When that answer is "refused", a journal entry nothing will ever remove leaves the
    /// node out of sync until a restart.
    /// </summary>
    private void DropHeldChangesNothingWillRelease(Guid localId)
    {
        // Held changes are kept while any upload of the node is still journaled, and when the node
        // exists and is no longer new-local.
        if (HasPendingUploadChange(localId)) return;

        if (_fileTree.TryGetNode(localId, out IFileNode? node) && !node.IsNewLocal) return;

        List<LocalChange> unreleasable =
            _localChangeRepository.GetAll()
                                  .Where(c => c.LocalId == localId && IsAwaitingCloudId(c))
                                  .ToList();

        foreach (LocalChange heldChange in unreleasable)
        {
            _logger.Info("Dropping held change: its document's upload was refused and nothing else will assign a CloudId.",
                         heldChange.Type, heldChange.NodePath, heldChange.LocalId, flush: true);

            RemoveFromJournal(heldChange.ChangeId);
        }
    }

    /// <summary>
    /// Records a non-retriable failure against the committed change, so the next start
    /// does not replay it forever. Achievable failures are already left untouched —
    /// <see cref="LocalChange.Error"/> alone decides whether a change is replayable.
    /// </summary>
    private void RecordNonRetriableFailure(LocalChange localChange, ErrorSolution errorSolution)
    {
        // Only a CompleteWithError of a non-retriable type counts against the budget. Any other
        // answer leaves the count as it is.
        if (errorSolution.Action != SolveErrorAction.CompleteWithError || !errorSolution.ErrorType.IsNonRetriable())
            return;

        // The worker carries the change it produced, which can differ from the journaled one
        // (a compacted batch is synced as its coalesced head) — the count belongs to the change
        // the journal will replay, if it comes back at all.
        if (!_localChangeRepository.TryGetById(localChange.ChangeId, out LocalChange? journaledChange))
            return;

        // The incremented count is stored back through Add.
        journaledChange.NonRetriableFailures++;
        _localChangeRepository.Add(journaledChange);

        if (!NonRetriableFailureBudget.IsSpent(journaledChange))
        {
            _logger.Warn(
                $"Change rejected {journaledChange.NonRetriableFailures} of 3 times with a non-retriable error. It will be replayed on the next start.",
                errorSolution.ErrorType, journaledChange.Type, journaledChange.NodePath);
            return;
        }

        _logger.Error(errorSolution.Data.Exception,
            $"Change rejected {journaledChange.NonRetriableFailures} times with a non-retriable error. Giving up on pushing it; the node stays out of sync.",
            errorSolution.ErrorType, journaledChange.Type, journaledChange.NodePath);
    }

    /// <summary>
    /// This method processes the rollback of the local file tree
    /// node after the Push Server operation of a Move change have failed by Outdated reason.
    /// </summary>
    private void ProcessMoveNodeRollback(IFileNode localNode, LocalChange localChange)
    {
        _logger.Debug("Move node rollback", localChange.NodePath, localChange.OldPath);

        string? oldParentPath = Path.GetDirectoryName(localChange.OldPath);
        if (oldParentPath is null)
            throw new InvalidOperationException("Cannot determine parent old parent path. " +
                                                $"Path: '{localChange.OldPath}'.");

        // The node goes back into its old parent under its current name. Example: OldPath
        // /a/x/f.txt with name g.txt gives /a/x/g.txt.
        string newNodePath = Path.Combine(oldParentPath, localNode.Name);

        _fileTree.Rename(localNode.Path, newNodePath);
        if (_fileTree.TryGetDirectory(oldParentPath, out var oldParentDirectory))
        {
            oldParentDirectory.CloudTreeUpdatedAt = default;
        }

        if (_fileTree.TryGetDirectory(localChange.CloudParentId, out DirectoryNode? newParentDirectory))
        {
            newParentDirectory.CloudTreeUpdatedAt = default;
        }

        localNode.LocalChanges &= ~ChangeTypes.Moved;
    }

    private static bool IsParkedOnRefusedVersion(DocumentNode document)
    {
        string? refused = document.RejectedContentVersionId;
        return refused is not null && document.CurrentVersionId == refused;
    }

    private bool ShouldSync(IFileNode node, ChangeTypes changeType)
    {
        // The checks run in order (account, cloud parent, deletion target, content, then per-type
        // rules), and the first one that fails decides.
        if (node.AccountId == 0)
        {
            _logger.Debug("Sync skipped: empty AccountId.", node, changeType);
            return false;
        }

        if (!node.CloudParentId.HasValue)
        {
            _logger.Debug("Sync skipped: empty CloudParentId.", changeType, node);
            return false;
        }

        // With no Cloud ID and no pending change able to attach to an existing document on the
        // server, a deletion has nothing to delete.
        if (node.CloudId == null && changeType == ChangeTypes.Deleted && !HasPendingUploadChange(node.LocalId))
        {
            _logger.Debug("Sync skipped: missing CloudId and no pending upload.", changeType, node);
            return false;
        }

        if (changeType == ChangeTypes.Content && node is DocumentNode documentNode)
        {
            // Nothing left to send: the content is gone from the store, or it was never
            // staged because its file was missing when the change was committed.
            if (documentNode.Size > 0 && !documentNode.ContentAvailable)
            {
                _logger.Warn("Sync skipped: content to upload is gone; dropping the local change.",
                             documentNode.Path, documentNode.LocalId, documentNode.Size);
                DropLostContentChange(documentNode);
                return false;
            }

            // The content is still there (restored, or back under its name):
            // whatever the last attempt recorded no longer holds.
            ClearLostContentError(documentNode);

            if (IsParkedOnRefusedVersion(documentNode))
            {
                _logger.Trace("Sync skipped: the server refused this version.", documentNode.Path, documentNode.LocalId);
                return false;
            }

            // Runs for every content change that is not parked. A mark whose version is neither
            // current nor still uploading is cleared here too.
            TryReleaseRefusedVersionMark(documentNode);
        }

        switch (node)
        {
            case DirectoryNode directory when _tempFileChecker.IsTempFolder(directory):
                _logger.Debug("Sync skipped: Temp folder.", changeType, directory.Path);
                return false;
            case DocumentNode document:
                if (_tempFileChecker.IsTempFile(document) &&
                    !IsDeletionOfTempNamedDocumentAwaitingItsFirstUpload(document, changeType))
                {
                    _logger.Debug("Sync skipped: Temp file.", changeType, document.LocalId);
                    return false;
                }

                if (IsRenameOrMoveFromTempFile(document, changeType))
                {
                    _logger.Debug($"Sync skipped: {changeType} from temp file",
                        changeType, document.LocalId);
                    return false;
                }

                // A document in ValidationError with a content change is revalidated here. Passing
                // returns true at once, skipping the Created and validation checks further down.
                if (document.ContentState.HasFlag(ContentSyncStates.ValidationError) &&
                    changeType == ChangeTypes.Content)
                {
                    _logger.Trace("Re-validating previously failed file after content change",
                        document.Path);

                    string previousErrorCode = document.Error;

                    if (!_validationService.Validate(document, out FileUploadValidator.ValidationErrorType errorType))
                    {
                        string currentErrorCode = UploadErrorCodes.FromErrorType(errorType);

                        // The event is published only when the failure reason changed, so repeated
                        // saves of a still-invalid file raise it once per reason.
                        if (currentErrorCode != previousErrorCode)
                        {
                            _logger.Debug("Sync skipped: File still fails validation with different error.",
                                         document.Path, previousErrorCode, currentErrorCode);
                            PublishDriveUploadValidationFailed(document, errorType);
                        }
                        else
                        {
                            _logger.Debug("Sync skipped: File still fails validation with same error (no event published).",
                                         document.Path, currentErrorCode);
                        }

                        return false;
                    }

                    _logger.Info("File now passes validation, clearing error flag and allowing sync",
                        document.Path, flush: true);
                    document.ContentState &= ~ContentSyncStates.ValidationError;
                    document.Error = null;

                    _fileTree.PropagateChangesUp(document.Path);
                    _fileTree.PersistNode(document);

                    return true;
                }

                // A document's Created change never goes out, since its content change carries it.
                // CompleteCreatedSync accepts only directories for that reason.
                if (changeType == ChangeTypes.Created)
                {
                    _logger.Debug("Sync skipped: Just created file", changeType, document.Path, document.LocalId);
                    return false;
                }

                if (!_validationService.Validate(document, out FileUploadValidator.ValidationErrorType docErrorType))
                {
                    _logger.Debug("Sync skipped: Validation failed.", changeType, document.Path, document.LocalId,
                                 docErrorType);
                    PublishDriveUploadValidationFailed(document, docErrorType);
                    return false;
                }

                // What a rejected content version parks: the renames, moves and
                // deletions of the document still go out; only a document that has
                // never reached the server stays put.
                if (document.RejectedContentVersionId is not null &&
                    changeType is ChangeTypes.Moved or ChangeTypes.Renamed or ChangeTypes.Deleted)
                {
                    if (changeType != ChangeTypes.Deleted && document.IsNewLocal &&
                        IsParkedOnRefusedVersion(document))
                    {
                        _logger.Debug("Sync skipped: the document's content was refused and it has never reached the server.",
                                     changeType, document.Path);
                        return false;
                    }

                    return true;
                }

                if (document.ContentState.HasFlag(ContentSyncStates.ValidationError))
                {
                    _logger.Debug("Sync skipped: Validation error in ContentState.", changeType, document.Path, document.ContentState);
                    return false;
                }

                // Override: time metadata might not change when only Size changes.

                if (changeType == ChangeTypes.Content && document.LastWriteTime > document.InSyncWriteTime)
                {
                    _logger.Debug("Sync allowed for content change with newer LastWriteTime",
                        changeType, document.Path, document.LocalId);
                    return true;
                }

                break;
        }

        return true;
    }

    /// <summary>
    /// True when the local change still waits on the cloud assigning a Cloud ID before it
    /// can be dispatched: a deletion, or a document's move or rename, of a node that has none yet.
    /// </summary>
    private bool IsAwaitingCloudId(LocalChange change) =>
        change.CloudId == null &&
        (change.Type == ChangeTypes.Deleted ||
         change.IsDocument && change.Type is ChangeTypes.Moved or ChangeTypes.Renamed);

    /// <summary>
    /// True when a journaled change will upload this node: a creation or a content change.
    /// </summary>
    private bool HasPendingUploadChange(Guid localId) =>
        _localChangeRepository.GetAll()
                              .Any(c => c.LocalId == localId &&
                                        c.Type is ChangeTypes.Created or ChangeTypes.Content);

    private bool HasPendingUploadOf(Guid localId, string contentVersionId) =>
        _localChangeRepository.GetAll()
                              .Any(c => c.LocalId == localId &&
                                        c.Type is ChangeTypes.Created or ChangeTypes.Content &&
                                        c.ContentVersionId == contentVersionId);

    /// <summary>
    /// A deletion of a temp-named document whose only upload predates any CloudId
    /// must still go out, so the upload it follows is cancelled on the server too.
    /// </summary>
    private bool IsDeletionOfTempNamedDocumentAwaitingItsFirstUpload(IFileNode node, ChangeTypes changeType) =>
        changeType == ChangeTypes.Deleted &&
        node is DocumentNode { CloudId: null } &&
        _localChangeRepository.GetAll().Any(c => c.LocalId == node.LocalId
                                               && c.Type == ChangeTypes.Content
                                               && c.CloudId == null);

    /// <summary>
    /// A directory's deletion waits until the deletions of its descendants have been
    /// answered.
    /// </summary>
    private bool IsAwaitingDescendantDeletions(LocalChange change) => change is not null &&
        change.Type == ChangeTypes.Deleted && change.IsDirectory &&
        _localChangeRepository.HasPendingDeletionUnder(change.NodePath);

    /// <summary>
    /// A deletion takes the uploads held for the same name with it: they belong to a
    /// document that is gone before the server was given it.
    /// </summary>
    private void WithdrawUploadsHeldForSameNameDeletion(IFileNode node)
    {
        IReadOnlyList<LocalChange> withdrawn = _sameNameDeletionHold.WithdrawHeldUploadsOf(node);

        if (withdrawn.Count == 0) return;

        ReportWithdrawn(withdrawn, "Withdrawing a held upload: its document was deleted before the server was given it.");
        DropChangesAwaitingCloudIdNoUploadWillBring(node.LocalId);
    }

    /// <summary>
    /// Everything an upload change leaves behind is retired with the change: its content
    /// reference is released and the upload is reported as reverted.
    /// </summary>
    private void ReportWithdrawn(IReadOnlyList<LocalChange> withdrawn, string reason)
    {
        foreach (LocalChange upload in withdrawn)
        {
            _logger.Info(reason, upload.NodePath, upload.LocalId, flush: true);

            try
            {
                DeleteOutcomeChangeBlobIfExist(upload);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not release the content of a withdrawn upload",
                              upload.NodePath, upload.LocalId);
            }

            _eventBus.Publish(new DriveUploadReverted(upload.ChangeId, upload.NodePath));
        }
    }

    /// <summary>
    /// Once the server has let go of a name, the uploads held for it go out and the
    /// deletions that were held behind them follow — in that order, so a deletion never
    /// races the upload deriving from it and can never take out what the upload just
    /// attached to the document.
    /// </summary>
    private void ReleaseUploadsNoLongerAwaitingSameNameDeletion()
    {
        try
        {
            SameNameDeletionHold.SettledHolds settled = _sameNameDeletionHold.TakeSettled();
            int pushed = 0;

            foreach (LocalChange upload in settled.Released)
            {
                _logger.Info("Releasing an upload held for the deletion of a document of the same name",
                             upload.NodePath, upload.LocalId, flush: true);

                if (TryReleaseHeldUpload(upload)) pushed++;
            }

            // The worker is started only if at least one upload was handed over. An upload held
            // again waits for the next release.
            if (pushed > 0) _outcomeSyncWorker.StartProcessing();

            ReportWithdrawn(settled.Withdrawn, "Withdrawing a held upload: its document was taken off the drive.");

            // Withdrawn uploads may leave held changes with nothing left to give them a Cloud ID.
            foreach (LocalChange upload in settled.Withdrawn)
                DropUnreleasableHeldChanges(upload.LocalId);
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(ReleaseUploadsNoLongerAwaitingSameNameDeletion));
        }
    }

    /// <summary>
    /// A worker that will not take the released upload gets it held again rather than
    /// leaving an upload with no record of it.
    /// </summary>
    private bool TryReleaseHeldUpload(LocalChange upload)
    {
        try
        {
            HandOverToTheWorker(upload);
            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Could not hand a released upload to the push worker; holding it for the next release",
                          upload.NodePath, upload.LocalId);
            // Held again so the upload keeps a record and goes out with the next release.
            _sameNameDeletionHold.HoldAgain(upload);
            return false;
        }
    }

    /// <summary>
    /// A document re-created under the name of one that left the drive takes over that
    /// one's server identity, so its upload carries the content as an edit.
    /// </summary>
    private bool TryTakeOverIdentityOfNamesake(DocumentNode document, LocalChange change)
    {
        if (!_sameNameDeletionHold.TryTakeOverIdentity(change, out SameNameDeletionHold.TakenOverIdentity identity))
            return false;

        _logger.Info("Document re-created under the name of one that left the drive: taking over its identity instead of deleting it",
                     document.Path, document.LocalId, identity.CloudId, flush: true);

        // The node and the change both take the identity, so the upload goes out as an edit of
        // that server document.
        _fileTree.SetCloudId(document, identity.CloudId);
        document.BlobId = identity.BlobId;
        document.CloudUpdatedAt = identity.CloudUpdatedAt;

        change.CloudId = identity.CloudId;
        change.CloudBlobId = identity.BlobId;
        change.CloudUpdatedAt = identity.CloudUpdatedAt;

        ReportTakenBack(identity);
        return true;
    }

    /// <summary>
    /// The deletions withdrawn by taking an identity back leave the history, and the
    /// withdrawn content uploads are reported as reverted.
    /// </summary>
    private void ReportTakenBack(SameNameDeletionHold.TakenOverIdentity identity)
    {
        try
        {
            foreach (LocalChange withdrawn in identity.Withdrawn.Where(c => c.Type == ChangeTypes.Deleted))
                _syncHistory.RemoveRecord(identity.CloudId, ChangeTypes.Deleted, withdrawn.CommittedAt);

            ReportWithdrawn(
                identity.Withdrawn.Where(c => c.Type == ChangeTypes.Content).ToList(),
                "Withdrawing an upload: a document re-created under its name takes its place.");
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(ReportTakenBack), identity.CloudId);
        }
    }

    /// <summary>
    /// An upload that attached to an existing server document supersedes the deletions
    /// other nodes still hold for that document; they would destroy it on the next pass.
    /// </summary>
    private void RetireDeletionsOfTheDocumentAdopted(LocalChange upload, PushResult result)
    {
        if (!result.AttachedToExistingDocument || result.CloudId is not { } cloudId)
            return;

        try
        {
            List<LocalChange> deletions = _localChangeRepository.GetAll()
                .Where(c => c is not null &&
                            c.IsDocument && c.Type == ChangeTypes.Deleted &&
                            c.CloudId == cloudId && c.LocalId != upload.LocalId)
                .ToList();

            foreach (LocalChange deletion in deletions)
            {
                _logger.Info("Retiring a deletion: the document it would delete has been given new content by another node.",
                             deletion.NodePath, cloudId, flush: true);

                // The claim is retired before the change leaves the journal.
                _changeClaims.Retire(deletion.ChangeId);
                RemoveFromJournal(deletion.ChangeId);
                // Matched by Cloud ID, type and commit time.
                _syncHistory.RemoveRecord(cloudId, ChangeTypes.Deleted, deletion.CommittedAt);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(RetireDeletionsOfTheDocumentAdopted), upload);
        }
    }

    /// <summary>
    /// A directory deletion held back for its descendants goes out once the
    /// descendants have gone.
    /// </summary>
    private void ReleaseDeletionsAwaitingDescendants(LocalChange completedChange)
    {
        if (completedChange.Type != ChangeTypes.Deleted) return;

        try
        {
            // A directory deletion is released when the completed deletion lies under its path and
            // nothing else under it is still pending, oldest first. Example: with /a, /a/b and
            // /a/b/c journaled, answering /a/b/c releases /a/b only, and /a waits until /a/b has
            // been answered.
            List<LocalChange> released = _localChangeRepository.GetAll()
                .Where(c => c is not null && c.Type == ChangeTypes.Deleted && c.IsDirectory
                            && NodePathHierarchy.IsDescendantOf(completedChange.NodePath, c.NodePath)
                            && !_localChangeRepository.HasPendingDeletionUnder(c.NodePath))
                .OrderBy(c => c.CommittedAt)
                .ToList();

            foreach (LocalChange change in released)
            {
                _logger.Info("Releasing a directory deletion held for its descendants",
                             change.NodePath, change.LocalId, flush: true);

                _outcomeSyncWorker.Enqueue(change);
            }

            if (released.Count > 0) _outcomeSyncWorker.StartProcessing();
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(ReleaseDeletionsAwaitingDescendants), completedChange);
        }
    }

    /// <summary>
    /// Content whose move had no destination yet goes out once the move or rename
    /// is committed.
    /// </summary>
    private void ReleaseChangesDeferredForCloudParent(IFileNode node, ChangeTypes triggeringChange)
    {
        if (triggeringChange is not (ChangeTypes.Moved or ChangeTypes.Renamed)) return;
        // Only a document whose content counts as unpublished is sent, such as one whose journaled
        // content tag stopped matching with this rename or move.
        if (node is not DocumentNode document || !HasUnpublishedContentChange(document)) return;

        _logger.Info("Releasing a content change deferred for a missing cloud parent",
                     triggeringChange, document.Path, document.LocalId, flush: true);

        SendToSync(document, ChangeTypes.Content);
    }

    /// <summary>
    /// When a node is synced for the first time and receives its CloudId, the changes
    /// that were waiting for it are released.
    /// </summary>
    /// <param name="node">The local node the worker provided CloudId</param>
    /// <param name="result">Result of pushing the request to server</param>
    private void ReleaseChangesAwaitingCloudId(IFileNode node, PushResult result)
    {
        try
        {
            // Non-deletion changes wait until the node is no longer new-local. Deletions get the
            // id below either way.
            if (!node.IsNewLocal && result.CloudId is { } cloudId)
            {
                List<LocalChange> awaitingChanges = _localChangeRepository.GetAll()
                    .Where(c => c.LocalId == node.LocalId && c.Type != ChangeTypes.Deleted && IsAwaitingCloudId(c))
                    .OrderBy(c => c.CommittedAt).ToList();

                foreach (LocalChange change in awaitingChanges)
                {
                    // Each change takes the Cloud ID and is stored back before it is enqueued,
                    // oldest commit first.
                    change.CloudId = cloudId;
                    _localChangeRepository.Add(change);

                    OnNodeSyncStarting(node, change.Type);
                    EnqueueChangeSync(node, change);
                }

                if (awaitingChanges.Count > 0) _outcomeSyncWorker.StartProcessing();
            }

            ReleaseDeletedChangesAwaitingCloudId(node.LocalId, result);
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(ReleaseChangesAwaitingCloudId), node);
        }
    }

    private void ReleaseDeletedChangesAwaitingCloudId(Guid localId, PushResult result) =>
        PushDeletedChangesGivenTheirCloudId(GiveCloudIdToDeletedChangesAwaitingIt(localId, result));

    /// <summary>
    /// Gives the deletions waiting for the node's cloud id that id, and records them in
    /// the journal before they are pushed.
    /// </summary>
    private IReadOnlyList<LocalChange> GiveCloudIdToDeletedChangesAwaitingIt(Guid localId,
        PushResult result)
    {
        try
        {
            if (result.CloudId is not { } cloudId) return [];

            List<LocalChange> awaitingChanges = _localChangeRepository.GetAll()
                .Where(c => c.LocalId == localId && c.Type == ChangeTypes.Deleted && IsAwaitingCloudId(c))
                .OrderBy(c => c.CommittedAt).ToList();

            foreach (LocalChange change in awaitingChanges)
            {
                change.CloudId = cloudId;
                // The deletion takes the server's timestamp and, when one is given, the server's
                // name for the document.
                change.CloudUpdatedAt = result.CloudUpdatedAt;
                if (result.Name is { } serverName) change.Name = serverName;

                _localChangeRepository.Add(change);
            }

            return awaitingChanges;
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(GiveCloudIdToDeletedChangesAwaitingIt), localId);
            return [];
        }
    }

    /// <summary>
    /// The grant is pushed into the journal ahead of this, and the handoff
    /// follows the pushes it continues.
    /// </summary>
    private void PushDeletedChangesGivenTheirCloudId(IReadOnlyList<LocalChange> deletions)
    {
        try
        {
            int pushed = 0;

            foreach (LocalChange change in deletions)
            {
                if (change.CloudId is not { } cloudId) continue;

                // The history record and the removed event go out even when the deletion is then
                // held.
                _syncHistory.AddRecord(new SyncHistoryItem
                {
                    CloudId = cloudId,
                    Type = ChangeTypes.Deleted,
                    CommittedAt = change.CommittedAt
                });

                _eventBus.Publish(new DocumentRemovedEvent(cloudId));

                // An upload of the same name may still attach to the document, so the
                // deletion waits until that upload has settled.
                if (_sameNameDeletionHold.TryHoldBehindUploadsOfItsName(change))
                {
                    _logger.Info("Holding a deletion: an upload of the document's name is on its way and may attach to the document.",
                                 change.NodePath, cloudId, flush: true);
                    continue;
                }

                _outcomeSyncWorker.Enqueue(change);
                pushed++;
            }

            if (pushed > 0) _outcomeSyncWorker.StartProcessing();
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(PushDeletedChangesGivenTheirCloudId));
        }
    }

    /// <summary>
    /// A deletion held behind an upload of its document's name may only go out once
    /// that upload can no longer attach to the document.
    /// </summary>
    private void ReleaseDeletionsNoLongerBehindUploadsOfTheirName()
    {
        try
        {
            IReadOnlyList<LocalChange> released = _sameNameDeletionHold.TakeDeletionsNoLongerBehindUploads();

            foreach (LocalChange change in released)
            {
                _logger.Info("Releasing a deletion held behind an upload of the document's name",
                             change.NodePath, change.CloudId, flush: true);

                _outcomeSyncWorker.Enqueue(change);
            }

            if (released.Count > 0) _outcomeSyncWorker.StartProcessing();
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(ReleaseDeletionsNoLongerBehindUploadsOfTheirName));
        }
    }

    /// <summary>
    /// A node gone from the tree takes its held changes away with it, and
    /// nothing remains that could deliver a Cloud ID into them.
    /// </summary>
    private void DropUnreleasableHeldChanges(Guid localId)
    {
        if (_fileTree.TryGetNode(localId, out _))
            return;

        DropChangesAwaitingCloudIdNoUploadWillBring(localId);
    }

    /// <summary>
    /// Content with its own changes in flight is about to give the node a Cloud ID;
    /// anything else holding for one is waiting on a confirmation that will never come.
    /// </summary>
    private void DropChangesAwaitingCloudIdNoUploadWillBring(Guid localId)
    {
        if (HasPendingUploadChange(localId))
            return;

        List<LocalChange> unreleasable =
            _localChangeRepository.GetAll()
                                  .Where(c => c.LocalId == localId && IsAwaitingCloudId(c))
                                  .ToList();

        foreach (LocalChange heldChange in unreleasable)
        {
            _logger.Info("Dropping held change: the node is deleted and no pending upload will assign a CloudId.",
                         heldChange.Type, heldChange.NodePath, heldChange.LocalId, flush: true);

            RemoveFromJournal(heldChange.ChangeId);
        }
    }

    private void PublishDriveUploadCommitted(LocalChange change)
    {
        try
        {
            // A content change with no Cloud ID is a first upload.
            bool isCreate = change.CloudId is null;

            if (!_fileTree.TryGetDirectory(change.CloudParentId, out DirectoryNode? parent))
            {
                _logger.Warn("Parent directory not found", change.CloudParentId);
                return;
            }

            List<long> pathIds = PathIdHelper.GetPathIds(_fileTree, parent);
            string accountName = GetAccountNameFromPath(change.NodePath);
            // An unknown access level is reported as NoAccess.
            FolderClientAccess directoryAccess = parent.DirectoryClientAccess.GetValueOrDefault(FolderClientAccess.NoAccess);

            _eventBus.Publish(new DriveUploadCommitted
            {
                ChangeId = change.ChangeId,
                AccountId = change.AccountId,
                AccountName = accountName,
                ParentId = change.CloudParentId,
                DirectoryName = parent.Name,
                DirectoryAccess = directoryAccess,
                PathIds = pathIds,
                DocumentName = change.Name,
                NodePath = change.NodePath,
                BlobPath = change.BlobPath,
                CloudId = change.CloudId,
                IsCreate = isCreate,
                CommittedAt = change.CommittedAt
            });
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(PublishDriveUploadCommitted), change);
        }
    }

    private void PublishDriveUploadValidationFailed(DocumentNode document, FileUploadValidator.ValidationErrorType errorType)
    {
        try
        {
            if (!document.CloudParentId.HasValue)
            {
                _logger.Warn("CloudParentId is null for document", document.Path);
                return;
            }

            if (!_fileTree.TryGetDirectory(document.CloudParentId.Value, out DirectoryNode? parent))
            {
                _logger.Warn("Parent directory not found", document.CloudParentId);
                return;
            }

            List<long> pathIds = PathIdHelper.GetPathIds(_fileTree, parent);
            string accountName = GetAccountNameFromPath(document.Path);
            string restrictionType = UploadErrorCodes.FromErrorType(errorType);
            FolderClientAccess directoryAccess = parent.DirectoryClientAccess.GetValueOrDefault(FolderClientAccess.NoAccess);
            // An empty blob path is reported as null.
            string? blobPath = string.IsNullOrEmpty(document.BlobPath) ? null : document.BlobPath;

            _eventBus.Publish(new DriveUploadValidationFailed
            {
                AccountId = document.AccountId,
                AccountName = accountName,
                ParentId = document.CloudParentId.Value,
                DirectoryName = parent.Name,
                DirectoryAccess = directoryAccess,
                PathIds = pathIds,
                DocumentName = document.Name,
                NodePath = document.Path,
                BlobPath = blobPath,
                RestrictionType = restrictionType,
                FailedAt = DateTime.UtcNow
            });
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(PublishDriveUploadValidationFailed), document);
        }
    }

    private string GetAccountNameFromPath(string nodePath)
    {
        return nodePath.GetRootDirectory().RemoveFirstSlash();
    }

    private void OnNodeSyncStarting(IFileNode node, ChangeTypes changeType)
    {
        NodeSyncStarting?.Invoke(this, new NodeSyncEventArgs(node, changeType));

        // Nodes without a Cloud ID raise no bus event.
        IEvent? nodeEvent = GetEvent(node, changeType);
        if (nodeEvent is not null)
            _eventBus.Publish(nodeEvent);

        if (node is DocumentNode document && changeType == ChangeTypes.Content)
            CheckCorruption(document);
    }

    private void OnNodeSyncCompleted(IFileNode node, ChangeTypes changeType)
    {
        NodeSyncCompleted?.Invoke(this, new NodeSyncEventArgs(node, changeType));
    }

    private IEvent? GetEvent(IFileNode node, ChangeTypes changeType)
    {
        if (!node.CloudId.HasValue)
            return null;

        if (node is DirectoryNode { CloudId: not null } directory && changeType == ChangeTypes.Deleted)
            return new DocumentRemovedEvent(directory.CloudId.Value);

        long accountId = node.AccountId;

        // A move can cross accounts, so the event takes the account of the directory the node now
        // sits in, falling back to the node's own.
        if (changeType == ChangeTypes.Moved)
        {
            string? parentPath = Path.GetDirectoryName(node.Path);
            if (parentPath is not null && _fileTree.GetNode(parentPath) is { } parent)
                accountId = parent.AccountId;
        }

        return changeType switch
        {
            ChangeTypes.Moved => new DocumentMovedEvent(accountId, node.ParentId, node.Id),
            ChangeTypes.Renamed => new DocumentRenamedEvent(node.AccountId, node.CloudParentId, node.CloudId.Value, node.Name, null),
            ChangeTypes.Deleted => new DocumentRemovedEvent(node.CloudId.Value),
            _ => null
        };
    }

    private void CheckCorruption(DocumentNode document)
    {
        // No check runs when the blob file is missing or the document has never reached the
        // server.
        if (!File.Exists(document.BlobPath))
            return;

        if (document.IsNewLocal)
            return;

        FileCorruptionChecker.CheckResult corruptionCheck = _corruptionChecker.CheckDocument(document.BlobPath, document.Name);

        if (corruptionCheck.IsCorrupted)
            _logger.Warn("Corruption detected!", document.Path, document.Size, corruptionCheck);
        else if (corruptionCheck.IsIndeterminate)
            _logger.Warn("Corruption suspected", document.Path, document.Size, corruptionCheck);
    }

    private void ProcessNotCommittedChanges(Task task)
    {
        _fileTree.FindAll(_ => true)
                 .OrderBy(x => x.Path)
                 .ToList()
                 .ForEach(x =>
                 {
                     // A syncable node the server has never seen gets Created for a directory or
                     // Content for a document, so the scan below commits it.
                     if (x != null && x.IsSyncable && x.IsNewLocal)
                         x.LocalChanges |= x.IsDirectory ? ChangeTypes.Created : ChangeTypes.Content;
                 });

        // Runs after the flags above, so a document flagged there is no longer taken for wedged.
        RearmWedgedLocalContent();

        List<IFileNode> nodesWithoutCloudParent = _fileTree.FindAll(x => x != null && x.IsSyncable && !x.CloudParentId.HasValue)
                                                           .OrderBy(x => x.Path)
                                                           .ToList();
        // The cloud parent is taken from the parent directory in the tree. It stays null when that
        // directory has no Cloud ID either.
        nodesWithoutCloudParent.ForEach(x => UpdateCloudParentId(x));

        // Shorter paths first, so a directory's changes are sent before those of anything inside
        // it.
        List<IFileNode> notSyncedNodes = _fileTree.FindAll(x => x.LocalChanges != ChangeTypes.None)
                                                  .Where(x => !_tempFileChecker.IsTemp(x))
                                                  .OrderBy(x => x.Path.Length)
                                                  .ToList();

        List<IFileNode> notCommittedSkipped = [];
        List<(IFileNode Node, ChangeTypes ChangeType)> notCommittedReadyToSync = [];

        foreach (IFileNode node in notSyncedNodes)
        {
            // Nodes that are not ready are only logged.
            if (!node.IsReadyToSync)
            {
                notCommittedSkipped.Add(node);
                continue;
            }

            List<string> committedTags = _localChangeRepository.GetAll()
                                                               .Where(x => x.LocalId == node.LocalId)
                                                               .Select(x => x.Tag)
                                                               .ToList();

            DocumentNode? document = node as DocumentNode;

            foreach (ChangeTypes changeType in node.LocalChanges.FlagsToArray())
            {
                // A flag whose tag matches a journaled change of this node is already committed
                // and is not committed again. Example: a content change journaled at write time T
                // is skipped while LastWriteTime is still T. A later write makes a new tag and
                // commits again.
                string tag = LocalChange.CreateTag(changeType, node.Name, node.CloudParentId, document?.LastWriteTime);

                if (!committedTags.Contains(tag))
                    notCommittedReadyToSync.Add((node, changeType));
            }
        }

        if (notSyncedNodes.Count > 0 || notCommittedReadyToSync.Count > 0 || notCommittedSkipped.Count > 0)
        {
            string notSyncedStatistics = $"{notSyncedNodes.Count.ToLoggedVar()}\n" +
                                         $"{notCommittedReadyToSync.Count.ToLoggedVar()}\n" +
                                         $"{notCommittedSkipped.Count.ToLoggedVar()}";

            _logger.Info("Not synced statistics", notSyncedStatistics, flush: true);
        }

        notCommittedSkipped.ForEach(node => _logger.Info("Skipped, not ready to sync", node, flush: true));
        notCommittedReadyToSync.ForEach(x => _logger.Info("Ready to sync", x.ChangeType, x.Node, flush: true));
        notCommittedReadyToSync.ForEach(x =>
        {
            // Each send holds the node's write lock.
            using (_fileLocker.WriteLock(x.Node))
            {
                SendToSync(x.Node, x.ChangeType);
            }
        });
    }

    /// <summary>
    /// Content marked as changed locally with no local change and no journaled upload
    /// would never be pushed; its content change is armed again.
    /// </summary>
    private void RearmWedgedLocalContent()
    {
        List<DocumentNode> candidates = _fileTree.FindAll(x => x is DocumentNode candidate && HasWedgedContentFlags(candidate))
                                                 .Cast<DocumentNode>()
                                                 .ToList();

        foreach (DocumentNode document in candidates)
        {
            document.UpdateUnderContentLock(() =>
            {
                // Rechecked under the content lock, because the node may have changed since it was
                // picked.
                if (!IsWedgedLocalContent(document))
                    return;

                _logger.Warn("Re-arming wedged local content: ChangedLocally with no local change and no journaled upload.",
                             document.Path, document.LocalId);
                document.LocalChanges |= ChangeTypes.Content;
            });
        }
    }

    /// <summary>
    /// Documents in ValidationError are left as they are and never re-armed here.
    /// </summary>
    private bool HasWedgedContentFlags(DocumentNode document) =>
        document.LocalChanges == ChangeTypes.None &&
        document.ContentState.HasFlag(ContentSyncStates.ChangedLocally) &&
        !document.ContentState.HasFlag(ContentSyncStates.ValidationError);

    private bool IsWedgedLocalContent(DocumentNode document) =>
        HasWedgedContentFlags(document) &&
        !_tempFileChecker.IsTemp(document) &&
        !HasPendingUploadChange(document.LocalId);

    private void UpdateCloudParentId(IFileNode node)
    {
        string? parentPath = node.Path.GetParent();
        if (parentPath is null)
            return;

        if (!_fileTree.TryGetDirectory(parentPath, out DirectoryNode? parent))
            return;

        node.CloudParentId = parent.CloudId;
    }

    /// <summary>
    /// Replays the changes left in the journal by the previous run.
    /// </summary>
    private async Task ProcessRemainingCommitsAsync()
    {
        try
        {
            _logger.Trace("Syncing remaining changes..");

            IReadOnlyList<LocalChange> committedChanges = _localChangeRepository.GetAll();
            // The hold reads the whole journal before any change is revived, replayed or dropped.
            SameNameDeletionHold.Replay sameNameDeletionHold = _sameNameDeletionHold.BeginReplay(committedChanges);

            await ReviveNodelessChangesAsync(committedChanges);

            // The query is deferred until ToList, which runs after the revival above has finished.
            // Changes whose node was just revived are therefore replayed with the rest. Sequence
            // orders them, and CommittedAt only breaks ties.
            var replayableChanges = committedChanges
                .Select(x => _fileTree.TryGetNode(x.LocalId, out IFileNode? node)
                            ? new { Node = node, Change = x }
                            : null)
                .Where(x => x != null)
                .Where(x => !NonRetriableFailureBudget.IsSpent(x.Change))
                .OrderBy(x => x.Change.Sequence)
                .ThenBy(x => x.Change.CommittedAt)
                .ToList();

            if (committedChanges.Count > 0)
                _logger.Info($"Found {committedChanges.Count} committed changes", committedChanges, flush: true);

            // Logged only: these changes stay in the journal and are not replayed.
            foreach (LocalChange expiredChange in committedChanges.Where(c => NonRetriableFailureBudget.IsSpent(c) &&
                                                                              _fileTree.TryGetNode(c.LocalId, out _)))
            {
                _logger.Warn($"Skipping replay: the server refused this change {expiredChange.NonRetriableFailures} times.",
                             expiredChange.Type, expiredChange.NodePath, expiredChange.LocalId);
            }

            if (replayableChanges.Count > 0)
            {
                _logger.Info($"Found {replayableChanges.Count} changes to replay", committedChanges, flush: true);

                foreach (var change in replayableChanges)
                {
                    _logger.Info("Found not synced localChange", change.Change.Tag, change.Change.NodePath, change.Node,
                                 flush: true);

                    if (IsAwaitingCloudId(change.Change))
                    {
                        _logger.Debug("Skipping enqueue: change is awaiting CloudId.", change.Change.Type, change.Node.Path);
                    }
                    else if (IsAwaitingDescendantDeletions(change.Change))
                    {
                        _logger.Debug("Skipping enqueue: deletions of this directory's descendants are still pending.",
                                      change.Change.Type, change.Node.Path);
                    }
                    else if (sameNameDeletionHold.TryHold(change.Change))
                    {
                        _logger.Debug("Skipping enqueue: a document of the same name is still being deleted on the server.",
                                      change.Change.Type, change.Node.Path);
                    }
                    else
                    {
                        // A rename or move journaled as new-local takes the Cloud ID the node has
                        // since gained. The record is stored back so the journal matches what is
                        // pushed.
                        if (change.Change.Type is ChangeTypes.Renamed or ChangeTypes.Moved &&
                            change.Change.IsNewLocal && change.Node.CloudId.HasValue)
                        {
                            change.Change.CloudId = change.Node.CloudId;
                            _localChangeRepository.Add(change.Change);
                        }

                        EnqueueChangeSync(change.Node, change.Change);
                    }
                }
            }

            // Recomputed after revival, so only changes whose node is still missing count as
            // nodeless here.
            List<LocalChange> nodelessChanges = committedChanges.Where(c => !_fileTree.TryGetNode(c.LocalId, out _)).ToList();
            ProcessNodelessCommits(nodelessChanges, committedChanges);

            ReleaseUploadsNoLongerAwaitingSameNameDeletion();
            ReleaseDeletionsNoLongerBehindUploadsOfTheirName();
            PublishDriveUploadsReplayed();

            // Replayed and released changes were only enqueued. The worker starts once, after
            // every replay step has put its changes in place.
            _outcomeSyncWorker.StartProcessing();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to process remaining commits.");
        }
    }

    private void PublishDriveUploadsReplayed()
    {
        HashSet<Guid> pendingChangeIds = _localChangeRepository.GetAll().Select(change => change.ChangeId).ToHashSet();
        _eventBus.Publish(new DriveUploadsReplayed(pendingChangeIds));
    }

    /// <summary>
    /// Gives committed changes whose node the tree has lost a node again, unless the
    /// node was deleted.
    /// </summary>
    private async Task ReviveNodelessChangesAsync(IReadOnlyCollection<LocalChange> committedChanges)
    {
        IEnumerable<IGrouping<Guid, LocalChange>> nodelessGroups = committedChanges
            .Where(change => !_fileTree.TryGetNode(change.LocalId, out _))
            .GroupBy(change => change.LocalId);

        foreach (IGrouping<Guid, LocalChange> group in nodelessGroups)
        {
            List<LocalChange> changes = group.OrderBy(change => change.Sequence)
                                             .ThenBy(change => change.CommittedAt)
                                             .ToList();

            // A group with a deletion is left to ProcessNodelessCommits, which sends only that
            // deletion.
            if (changes.Any(change => change.Type == ChangeTypes.Deleted))
                continue;

            if (changes.All(NonRetriableFailureBudget.IsSpent))
                continue;

            try
            {
                await ReviveAsync(changes);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to revive the node of a committed change", changes[^1].NodePath, group.Key);
            }
        }
    }

    private async Task ReviveAsync(IReadOnlyList<LocalChange> changes)
    {
        LocalChange latest = changes[^1];

        if (_documentTrash.Contains(latest.LocalId))
        {
            _logger.Warn("Skipping revival: the node was removed on purpose.", latest.NodePath, latest.LocalId);
            return;
        }

        string? parentPath = Path.GetDirectoryName(latest.NodePath);
        if (string.IsNullOrEmpty(parentPath) || !_fileTree.TryGetDirectory(parentPath, out DirectoryNode? parent))
        {
            _logger.Warn("Skipping revival: the node's directory is not in the tree.", latest.NodePath, latest.LocalId);
            return;
        }

        // The most recent Cloud ID any of the changes carried.
        long? cloudId = changes.Select(change => change.CloudId).LastOrDefault(id => id.HasValue);
        // A stored parent of 0 counts as unknown and is taken from the directory now holding the
        // path.
        long? cloudParentId = latest.CloudParentId != 0 ? latest.CloudParentId : parent.CloudId;

        // A node the server knows needs a parent to be placed under. A node never pushed may be
        // revived without one.
        if (cloudId.HasValue && !cloudParentId.HasValue)
        {
            _logger.Warn("Skipping revival: the node has no cloud parent.", latest.NodePath, latest.LocalId);
            return;
        }

        LocalChange? contentChange = FindContentChange(changes);
        // With no content left to upload, the group stays in the journal as it is and the node
        // stays missing.
        if (contentChange is not null && !HasContentToUpload(contentChange, latest))
            return;

        IFileNode node;
        if (latest.IsDocument)
            node = await _nodeFactory.CreateDocument(latest.NodePath, parent);
        else
            node = await _nodeFactory.CreateDirectory(latest.NodePath, default(DirectoryKind), parent);

        node.LocalId = latest.LocalId;
        node.AccountId = latest.AccountId;
        node.CloudParentId = cloudParentId;
        _fileTree.SetCloudId(node, cloudId);
        node.CreationTime = latest.CommittedAt;
        // Content changes carry their write time; otherwise the commit time is used.
        node.LastWriteTime = latest.ContentWriteTime == default ? latest.CommittedAt : latest.ContentWriteTime;
        // The revived node carries every change type its journaled changes had. Example: Content |
        // Renamed for a content change followed by a rename.
        node.LocalChanges = changes.Aggregate(ChangeTypes.None, (sum, change) => sum | change.Type);

        if (node is IDocumentNode document && contentChange is not null)
        {
            // A missing size becomes 0.
            document.UpdateSizeMetadata(contentChange.Size.GetValueOrDefault());
            document.ContentState = ContentSyncStates.ChangedLocally;
        }

        // Another node already at the path keeps it, and the revived node is discarded.
        if (!_fileTree.TryAdd(node))
        {
            _logger.Warn("Skipping revival: another node holds the path.", latest.NodePath, latest.LocalId);
            return;
        }

        _logger.Info("Revived the node of a committed change the tree had lost", latest.NodePath, latest.LocalId,
                     node.LocalChanges, flush: true);
    }

    private LocalChange? FindContentChange(IReadOnlyList<LocalChange> changes)
    {
        return changes.LastOrDefault(change => change.ContentVersionId is not null);
    }

    private bool HasContentToUpload(LocalChange contentChange, LocalChange latest)
    {
        string? versionId = contentChange.ContentVersionId;
        if (versionId is null)
            return true;

        string? versionPath = _versionStore.GetVersionPath(contentChange.LocalId, versionId);
        if (versionPath is not null && File.Exists(versionPath))
            return true;

        _logger.Warn("Skipping revival: the version store no longer holds the content this change would upload.",
                     latest.NodePath, latest.LocalId, versionId);
        return false;
    }

    /// <summary>
    /// The changes of a node that is gone from the tree are dropped on startup; only its
    /// latest deletion goes out, unless a document on the drive has taken the deleted
    /// document over.
    /// </summary>
    private void ProcessNodelessCommits(IReadOnlyList<LocalChange> changes, IReadOnlyList<LocalChange> journaled)
    {
        foreach (IGrouping<Guid, LocalChange> group in changes.GroupBy(c => c.LocalId))
        {
            // Only the latest deletion by commit time goes out. Every other change of the node is
            // dropped along with its content reference.
            LocalChange? deletion = group.Where(c => c.Type == ChangeTypes.Deleted)
                                         .OrderBy(c => c.CommittedAt)
                                         .LastOrDefault();

            if (deletion is null)
                continue;

            if (NonRetriableFailureBudget.IsSpent(deletion))
            {
                _logger.Warn($"Skipping replay: the server refused this deletion {deletion.NonRetriableFailures} times.",
                             deletion.NodePath, deletion.LocalId);
                continue;
            }

            foreach (LocalChange change in group)
            {
                // A deletion with no Cloud ID falls to the else branch and is dropped like the
                // rest of its group.
                if (ReferenceEquals(change, deletion) && deletion.CloudId is { } cloudId)
                {
                    if (IsUploadedIntoFromTheDrive(cloudId, deletion.LocalId, journaled))
                    {
                        RetireDeletionOfTheDocumentTakenOver(deletion, cloudId);
                    }
                    else
                    {
                        _logger.Info("Enqueueing deletion of a node missing from the tree.", deletion.NodePath, cloudId,
                                     flush: true);

                        _syncHistory.AddRecord(new SyncHistoryItem
                        {
                            CloudId = cloudId,
                            Type = ChangeTypes.Deleted,
                            CommittedAt = deletion.CommittedAt
                        });

                        _eventBus.Publish(new DocumentRemovedEvent(cloudId));
                        // Enqueued only; the worker is started at the end of the replay.
                        _outcomeSyncWorker.Enqueue(deletion);
                    }
                }
                else
                {
                    _logger.Info("Dropping change of a deleted node on startup.", change.Type, change.NodePath,
                                 change.LocalId, flush: true);

                    RemoveFromJournal(change.ChangeId);
                    DeleteOutcomeChangeBlobIfExist(change);
                }
            }
        }
    }

    /// <summary>
    /// True when a journaled content change of another node still in the tree carries the deleted
    /// document's Cloud ID.
    /// </summary>
    private bool IsUploadedIntoFromTheDrive(long cloudId, Guid deletedLocalId, IReadOnlyList<LocalChange> journaled) =>
        journaled.Any(c => c is not null &&
                           c.IsDocument && c.Type == ChangeTypes.Content &&
                           c.CloudId == cloudId && c.LocalId != deletedLocalId &&
                           _fileTree.TryGetNode(c.LocalId, out _));

    private void RetireDeletionOfTheDocumentTakenOver(LocalChange deletion, long cloudId)
    {
        _logger.Warn("Retiring a deletion on startup: a document on the drive has taken over the document it would delete.",
                     deletion.NodePath, deletion.LocalId, cloudId);

        _changeClaims.Retire(deletion.ChangeId);
        RemoveFromJournal(deletion.ChangeId);
        _syncHistory.RemoveRecord(cloudId, ChangeTypes.Deleted, deletion.CommittedAt);
    }

    /// <summary>
    /// When the sync process encounter any unhandled exception this method handles it.
    /// </summary>
    /// <param name="args">Origin change and ErrorSolution that was decided for the error</param>
    private void OnChangeSyncError((LocalChange localChange, ErrorSolution errorSolution) args)
    {
        try
        {
            (LocalChange localChange, ErrorSolution errorSolution) = args;

            _logger.Info(
                $"Change sync processed as error. Type: {errorSolution?.ErrorType}. Action: {errorSolution?.Action}",
                localChange.Type, localChange.NodePath, localChange.LocalId, flush: true);

            // Only a content rejection that names its version is settled as a refusal. Without a
            // version it goes through the general handling below.
            LocalChange? refusedChange =
                errorSolution?.ErrorType == ErrorProcessing.ErrorType.ContentRejected
                    ? errorSolution.Data?.Change
                    : null;

            if (refusedChange?.ContentVersionId is { } refusedVersionId)
            {
                SettleRejectedContent(localChange, refusedChange, refusedVersionId);
                return;
            }

            // Counted before the node lookup, so a change whose node is gone still spends its
            // budget.
            RecordNonRetriableFailure(localChange, errorSolution);

            // The push came back with the server's word on it: nothing is still
            // waiting on a conflicting release.
            _sameNameDeletionHold.NoteRefused(localChange.ChangeId);

            if (!_fileTree.TryGetNode(localChange.LocalId, out IFileNode? node))
            {
                _logger.Warn("Node not found in the file tree", localChange.ChangeId);
                return;
            }

            switch (errorSolution.ErrorType)
            {
                // A blocked move is rolled back and its change dropped. Every other error leaves
                // the change in the journal.
                case ErrorProcessing.ErrorType.BlockedToMove when localChange.Type == ChangeTypes.Moved:
                    ProcessMoveNodeRollback(node, localChange);
                    RemoveFromJournal(localChange.ChangeId);
                    break;

                default:
                    if (localChange.IsDocument)
                    {
                        string errorCode = errorSolution.ErrorType == ErrorProcessing.ErrorType.ContentRejected
                            ? "CONTENT_REJECTED"
                            : errorSolution.Data.Exception.Message;

                        if (localChange.Type == ChangeTypes.Content)
                        {
                            _eventBus.Publish(new DriveUploadFailed(
                                localChange.ChangeId,
                                localChange.CloudParentId,
                                localChange.Name,
                                localChange.NodePath,
                                errorCode));
                        }

                        if (errorSolution.ErrorType == ErrorProcessing.ErrorType.Validation)
                        {
                            // Validation failures set ValidationError, which ShouldSync
                            // revalidates on the next content change. Other failures set Error.
                            node.ContentState |= ContentSyncStates.ValidationError;
                        }
                        else
                        {
                            node.ContentState |= ContentSyncStates.Error;
                        }

                        node.Error = errorCode;
                    }
                    else if (_localChangeRepository.TryGetById(localChange.ChangeId, out LocalChange? journaledChange) &&
                             NonRetriableFailureBudget.IsSpent(journaledChange))
                    {
                        // Given up on for good: surface the cause on the node.
                        node.Error = errorSolution.Data.Exception?.Message;
                    }

                    break;
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, nameof(OnChangeSyncError), args);
        }
        finally
        {
            LogRemainingChanges();
        }
    }

    private bool IsRenameOrMoveFromTempFile(IDocumentNode documentNode, ChangeTypes changeType)
    {
        if (changeType != ChangeTypes.Renamed && changeType != ChangeTypes.Moved)
            return false;

        if (string.IsNullOrEmpty(documentNode.OldPath))
            return false;

        if (!_tempFileChecker.IsTempFilePath(documentNode.OldPath))
            return false;

        // A document the server already knows is renamed as usual, even from a temp name.
        if (documentNode.CloudId is not null)
            return false;

        return true;
    }

    /// <summary>
    /// True when the move out of the temp name is already settled — no longer flagged on
    /// the node, or already journaled to the node's current place.
    /// </summary>
    private bool WasSettledWithItsMoveOutOfATempName(IDocumentNode documentNode, ChangeTypes changeType) =>
        changeType is ChangeTypes.Moved or ChangeTypes.Renamed &&
        !string.IsNullOrEmpty(documentNode.OldPath) &&
        _tempFileChecker.IsTempFilePath(documentNode.OldPath) &&
        (!documentNode.LocalChanges.HasFlag(changeType) ||
         HasUnpushedChangeToItsPlace(documentNode, changeType));

    /// <summary>
    /// Names compare case-insensitively.
    /// </summary>
    private bool HasUnpushedChangeToItsPlace(IDocumentNode documentNode, ChangeTypes changeType) => _localChangeRepository
        .GetAll()
        .Any(change => change.LocalId == documentNode.LocalId &&
                       change.Type == changeType &&
                       change.CloudParentId == documentNode.CloudParentId &&
                       string.Equals(change.Name, documentNode.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A move or rename out of a temp name sends the content that was skipped under the
    /// temp name to sync.
    /// </summary>
    private void ReleaseContentSkippedUnderTempName(IDocumentNode documentNode, ChangeTypes changeType)
    {
        // Returns at once for a content change. The SendToSync below passes Content, so its call
        // back into this method ends here.
        if (changeType is not (ChangeTypes.Renamed or ChangeTypes.Moved)) return;
        if (string.IsNullOrEmpty(documentNode.OldPath) || !_tempFileChecker.IsTempFilePath(documentNode.OldPath)) return;
        if (!documentNode.ContentState.HasFlag(ContentSyncStates.ChangedLocally)) return;

        // SendToSync throws unless the flag it is asked to sync is set, so the flag is raised
        // first.
        documentNode.LocalChanges |= ChangeTypes.Content;
        SendToSync(documentNode, ChangeTypes.Content);
    }

    /// <summary>
    /// Skip sync rename/move from temp file, but we might also have other changes that needs
    /// to be synced. Save node and propagate changes up to make the other syncs happen.
    /// </summary>
    private Guid? HandleRenameFromTempFile(IDocumentNode documentNode, ChangeTypes changeType)
    {
        _logger.Debug("Skipped sync rename/move from temp file",
            changeType, documentNode.OldPath, documentNode.Path, documentNode.LocalId);

        // A server-held document renamed aside to a temp name hands its identity to the
        // document that took its name.
        IDocumentNode? renamedAside = TakeOverIdentityOfOriginalRenamedAside(documentNode);

        // The unpushed renames and moves of the original renamed aside are taken over
        // by the document that now holds its identity.
        List<LocalChange> placeTakenOver = renamedAside is null
            ? []
            : WithdrawUnpushedPlaceChangesOf(renamedAside);

        ChangeTypes placeTypesTakenOver = placeTakenOver.Aggregate(ChangeTypes.None, (types, c) => types | c.Type);

        // The document's own place flags are replaced by those it took over from the original.
        documentNode.LocalChanges &= ~(ChangeTypes.Moved | ChangeTypes.Renamed);
        documentNode.LocalChanges |= placeTypesTakenOver;

        _fileTree.PropagateChangesUp(documentNode.Path);
        _fileTree.PersistNodes(renamedAside is null
            ? [documentNode]
            : [documentNode, renamedAside]);

        if (placeTypesTakenOver != ChangeTypes.None)
        {
            _logger.Info("Document takes over the rename or move the original renamed aside had not pushed yet",
                         documentNode.Path, placeTypesTakenOver, flush: true);

            // Moved goes before Renamed, each committed from its earliest taken-over change by
            // CommitOrderOf and carrying that change's old place.
            foreach (ChangeTypes placeType in new[] { ChangeTypes.Moved, ChangeTypes.Renamed })
            {
                LocalChange? committed = placeTakenOver
                    .Where(c => c.Type == placeType)
                    .MinBy(ChangeCoordinator.CommitOrderOf);

                if (committed is not null)
                    CommitChange(documentNode, placeType, placeTakenOver: committed);
            }
        }

        if (documentNode.ContentState.HasFlag(ContentSyncStates.ChangedLocally))
        {
            documentNode.LocalChanges |= ChangeTypes.Content;
            return SendToSync(documentNode, ChangeTypes.Content);
        }

        return null;
    }

    /// <summary>
    /// Finds the server-held sibling that was renamed aside to a temp name from the
    /// document's path, and moves its cloud identity to the document.
    /// </summary>
    private IDocumentNode? TakeOverIdentityOfOriginalRenamedAside(IDocumentNode documentNode)
    {
        string? parentPath = documentNode.Path.GetParent();
        if (parentPath is null) return null;

        // The sibling must have a Cloud ID, sit under a temp name, and have an old path equal to
        // this document's path, compared case-insensitively.
        IDocumentNode? renamedAside = _fileTree.GetChildren(parentPath)
            .OfType<IDocumentNode>()
            .FirstOrDefault(sibling => sibling.LocalId != documentNode.LocalId &&
                                       sibling.CloudId is not null &&
                                       _tempFileChecker.IsTempFilePath(sibling.Path) &&
                                       string.Equals(sibling.OldPath, documentNode.Path, StringComparison.OrdinalIgnoreCase));
        if (renamedAside is null) return null;

        // Both nodes stay locked while the identity moves.
        using (_fileLocker.WriteLock(documentNode))
        using (_fileLocker.WriteLock(renamedAside))
        {
            // Re-checked under the locks: the original may have left the tree or lost
            // its cloud identity in the meantime.
            if (renamedAside.CloudId is null ||
                !_fileTree.TryGetNode(renamedAside.LocalId, out IFileNode? current) ||
                !ReferenceEquals(current, renamedAside))
            {
                _logger.Info("Identity takeover skipped: the original renamed aside left the tree or lost its cloud identity",
                             documentNode.Path, renamedAside.Path, flush: true);
                return null;
            }

            if (renamedAside.NeedsRetrieveContent())
            {
                _logger.Info("Identity takeover skipped: the content of the original renamed aside is not all local",
                             documentNode.Path, renamedAside.Path, renamedAside.ContentState, flush: true);
                return null;
            }

            _logger.Info("Document took the name of the original renamed aside; taking over its cloud identity",
                         documentNode.Path, renamedAside.Path, renamedAside.CloudId, flush: true);

            // The blob reference and the cloud timestamp move with the identity.
            _fileTree.TransferCloudId(renamedAside, documentNode);
            documentNode.BlobId = renamedAside.BlobId;
            documentNode.CloudUpdatedAt = renamedAside.CloudUpdatedAt;
            // The original keeps no blob or timestamp of the identity it gave away.
            renamedAside.BlobId = null;
            renamedAside.CloudUpdatedAt = null;
        }

        return renamedAside;
    }

    /// <summary>
    /// Claims the journaled renames and moves of the node; a change that left the journal
    /// meanwhile has its withdrawal cancelled.
    /// </summary>
    private List<LocalChange> WithdrawUnpushedPlaceChangesOf(IDocumentNode node)
    {
        List<LocalChange> withdrawn = [];
        IEnumerable<LocalChange> changes = _localChangeRepository.GetAll()
            .Where(c => c.LocalId == node.LocalId && c.Type is ChangeTypes.Moved or ChangeTypes.Renamed);

        foreach (LocalChange change in changes)
        {
            // Claimed first, then checked against the journal; a change answered in between has
            // its claim cancelled.
            if (!_changeClaims.TryWithdraw([change.ChangeId]))
                continue;

            if (!_localChangeRepository.TryGetById(change.ChangeId, out _))
            {
                _changeClaims.CancelWithdrawal([change.ChangeId]);
                continue;
            }

            withdrawn.Add(change);
        }

        return withdrawn;
    }
}
