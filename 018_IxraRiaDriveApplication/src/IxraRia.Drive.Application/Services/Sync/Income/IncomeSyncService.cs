/*
 * Keeps the local file tree in step with the server. Account roots are added, renamed and removed
 * from account-service events and from a full accounts pass. Directory children are reconciled by
 * listing a directory's cloud children and splitting them against the local children into three
 * groups: local-only nodes are removed, nodes on both sides are renamed or refreshed, and
 * cloud-only items are added or adopted. A directory's watermark is stamped only when every change
 * applied. Otherwise the directory is held back through the backoff service. Every asynchronous
 * pass enters through one gate whose token cancels them all. Dispose or a shutdown flush closes
 * that gate once, waiting at most one second.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Diagnostics;
using IxraRia.Common.Diagnostics.Metrics;
using IxraRia.Common.EventBus;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Observable;
using IxraRia.Common.Threading;
using IxraRia.Common.Tools;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Events;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Drive.Application.Extensions;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Services.Sync.Outcome.History;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using Document = IxraRia.Core.Domain.Entities.Document;

namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// AcquireSyncJob, IsSyncing and WaitForSyncOperationsToCompleteAsync are used here without being
/// declared in this class, so they are inherited from SyncWorkerBase.
/// </summary>
public class IncomeSyncService : SyncWorkerBase, IIncomeSyncService
{
    /// <summary>
    /// Only compared against a directory children sync's elapsed time to log a warning; a slower
    /// sync is neither aborted nor marked failed.
    /// </summary>
    private static readonly TimeSpan SyncThreshold = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Warning threshold for SyncAccountsAsync only; exceeding it changes nothing but the log.
    /// </summary>
    private static readonly TimeSpan SyncAccountsThreshold = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Warning threshold for content hydration in SyncContent, measured from before the parent
    /// sync, so parent listing time counts toward it.
    /// </summary>
    private static readonly TimeSpan SyncContentThreshold = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Upper bound StopPassesOnceAsync waits for the gate to close; past it the stop completes
    /// anyway and only logs the passes still running.
    /// </summary>
    private static readonly TimeSpan PassStopBackstop = TimeSpan.FromSeconds(1);
    private readonly ILogger _logger = LogManager.GetLogger();
    /// <summary>
    /// Keyed by directory path, so two passes syncing the children of the same directory run one
    /// after another rather than interleaving their diffs.
    /// </summary>
    private readonly NamedSemaphore _namedSemaphore = new();

    /// <summary>
    /// Shared entry gate: RunPassAsync and the three synchronous account-set handlers take a ticket
    /// from it, and a failed TryEnter makes them return without doing any work.
    /// </summary>
    private readonly SyncPassGate _passes = new();
    /// <summary>
    /// Guards the lazy creation of _passesStopped, so Dispose and a shutdown flush racing each
    /// other still start only one stop.
    /// </summary>
    private readonly object _stopLock = new();
    private readonly IFileTree _fileTree;
    private readonly INodeFactory _nodeFactory;
    private readonly IAccountsService _accountsService;
    private readonly IDirectoryClient _directoryClient;
    private readonly IDocumentClient _documentClient;
    private readonly IAppStateProvider _appState;
    private readonly TempFileChecker _tempFileChecker;
    private readonly SyncHistoryService _syncHistory;
    private readonly FileLocker _fileLocker;
    private readonly IEventBus _eventBus;
    private readonly IContentHydrationService _contentHydration;
    private readonly SyncSuspensionState _suspension;
    private readonly IDirectorySyncBackoff _syncBackoff;
    private readonly IAccountTreeAttribution _attribution;
    private readonly IAccountsTracker _accountsTracker;
    private readonly IRateLimitBackoff _rateLimitBackoff;
    /// <summary>
    /// Null until the first stop request; afterwards every caller of StopPassesAsync gets this same
    /// task.
    /// </summary>
    private Task? _passesStopped;

    public IncomeSyncService(IFileTree fileTree, INodeFactory nodeFactory, IAccountsService accountsService,
        IDirectoryClient directoryClient, IDocumentClient documentClient, IAppStateProvider appState,
        TempFileChecker tempFileChecker, SyncHistoryService syncHistory, FileLocker fileLocker, IEventBus eventBus,
        IContentHydrationService contentHydration, SyncSuspensionState suspension,
        IDirectorySyncBackoff syncBackoff, IAccountTreeAttribution attribution, IAccountsTracker accountsTracker,
        IRateLimitBackoff rateLimitBackoff)
    {
        _contentHydration = contentHydration;
        _suspension = suspension;
        _syncBackoff = syncBackoff;
        _attribution = attribution;
        _accountsTracker = accountsTracker;
        _rateLimitBackoff = rateLimitBackoff;
        _fileTree = fileTree;
        _nodeFactory = nodeFactory;
        _accountsService = accountsService;
        _directoryClient = directoryClient;
        _documentClient = documentClient;
        _appState = appState;
        _tempFileChecker = tempFileChecker;
        _syncHistory = syncHistory;
        _fileLocker = fileLocker;
        _eventBus = eventBus;
        // Subscriptions start in the constructor, so these handlers can fire before Run is called;
        // Dispose detaches all six after stopping the passes.
        _accountsService.AccountListChanged += OnAccountListChanged;
        _accountsService.AccountSetAdded += OnAccountSetAdded;
        _accountsService.AccountSetUpdated += OnAccountSetUpdated;
        _accountsService.AccountSetRemoved += OnAccountSetRemoved;
        _eventBus.Subscribe<DocumentRenamedEvent>(OnDocumentRenamed);
        _eventBus.Subscribe<ShutdownFlushRequestedEvent>(OnShutdownFlushRequested);
    }

    /// <summary>
    /// An async void handler has no caller to receive its exceptions, so the catch below is the
    /// only thing keeping a failure from escaping to the raiser's context.
    /// </summary>
    private async void OnAccountListChanged(object? sender, EventArgs e)
    {
        // A suspended worker ignores the change; the next accounts pass after resuming picks it
        // up.
        if (IsSuspended) return;

        try
        {
            await RunPassAsync(SyncAccountsAsync);
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Failed to process account list changed");
        }
    }
    /// <summary>
    /// Synchronous handler, so it takes a gate ticket itself instead of going through RunPassAsync;
    /// the using releases the ticket when the loop ends. It passes no cancellation token, so a stop
    /// cannot cut the loop short.
    /// </summary>
    private void OnAccountSetAdded(object? sender, AccountSetAddedEventArgs eventArgs)
    {
        // Once the gate is closed the whole account set is ignored.
        if (!_passes.TryEnter(out var pass)) return;
        using var passScope = pass;

        // Jobs nest: EnsureAccountAdded and UpdateAccountPath each acquire one of their own inside
        // this outer job.
        using var _ = AcquireSyncJob();
        foreach (var account in eventArgs.Accounts)
        {
            EnsureAccountAdded(account);
        }
    }
    /// <summary>
    /// Each account gets its own try, so one failing account does not stop the rest of the set from
    /// being applied.
    /// </summary>
    private void OnAccountSetUpdated(object? sender, AccountSetUpdatedEventArgs eventArgs)
    {
        if (!_passes.TryEnter(out var pass)) return;
        using var passScope = pass;

        using var _ = AcquireSyncJob();
        foreach (var account in eventArgs.Accounts)
        {
            try
            {
                // An update for an account with no local root is treated as an add.
                var accountNode = _fileTree.FindDirectory(x => x.IsAccountRoot && x.AccountId == account.Id);
                if (accountNode == null)
                {
                    EnsureAccountAdded(account);
                    continue;
                }

                // The factory is called only to learn the path the account should have now;
                // RunSync blocks on it because this handler is synchronous.
                var updateNode = _nodeFactory.CreateAccountDirectory(account).RunSync();
                var updatedPath = updateNode.Path;
                // Example: a root at one path whose freshly built node reports a different path is
                // renamed; equal paths leave the node untouched.
                if (accountNode.Path != updatedPath)
                {
                    UpdateAccountPath(accountNode, updatedPath);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error updating account");
            }
        }
    }

    /// <summary>
    /// Account ids with no matching local root are skipped quietly inside RemoveAccount.
    /// </summary>
    private void OnAccountSetRemoved(object? sender, AccountSetRemovedEventArgs e)
    {
        if (!_passes.TryEnter(out var pass)) return;
        using var passScope = pass;

        using var _ = AcquireSyncJob();
        foreach (var accountId in e.AccountIds)
        {
            RemoveAccount(accountId);
        }
    }

    /// <summary>
    /// Fire-and-forget so the event-bus callback returns at once; SyncDirectoryPath then loads the
    /// parent's cloud path and resyncs each folder along it.
    /// </summary>
    private void OnDocumentRenamed(DocumentRenamedEvent obj)
    {
        if (IsSuspended) return;

        // A rename event without a parent directory id triggers nothing.
        if (obj.ParentDirectoryId != null)
            Task.Run(() => SyncDirectoryPath(obj.AccountId, obj.ParentDirectoryId.Value));
    }

    /// <summary>
    /// Failures are logged, never thrown, so the caller's loop over accounts carries on.
    /// </summary>
    private void UpdateAccountPath(DirectoryNode accountNode, string newPath)
    {
        using var _ = AcquireSyncJob();
        try
        {
            var oldPath = accountNode.Path;
            // TryRename returning false means another node already holds the target path; both
            // nodes are left where they are.
            if (!_fileTree.TryRename(oldPath, newPath))
            {
                _logger.Warn(
                    "Account node not renamed: the target path is held by another node",
                    accountNode.AccountId, oldPath, newPath);
                return;
            }

            _logger.Info("Account node renamed", oldPath, newPath);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to update account node path.");
        }
    }

    /// <summary>
    /// Removes the account root and its subtree with reason GoneFromServer; a missing root is not
    /// an error.
    /// </summary>
    private void RemoveAccount(long accountId)
    {
        using var _ = AcquireSyncJob();
        try
        {
            var accountNode = _fileTree.FindDirectory(x => x.IsAccountRoot && x.AccountId == accountId);
            if (accountNode == null)
            {
                return;
            }

            _fileTree.RemoveDirectory(accountNode.Path, TrashReason.GoneFromServer);
            _logger.Trace("Account node removed", accountNode.Path);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to remove account node.");
        }
    }

    /// <summary>
    /// Idempotent: when a directory already sits at the computed path and belongs to this account,
    /// nothing changes. Example: account 7's path is held by a directory of account 3, so account
    /// 3's directory is removed first and then account 7's node is added.
    /// </summary>
    private void EnsureAccountAdded(Account account)
    {
        using var _ = AcquireSyncJob();
        try
        {
            var addNode = _nodeFactory.CreateAccountDirectory(account).RunSync();
            if (_fileTree.TryGetDirectory(addNode.Path, out var existingDirectory))
            {
                if (existingDirectory.AccountId == account.Id)
                {
                    return;
                }

                _logger.Info("Removing stale account directory with same path but different ID",
                    existingDirectory.Path, existingDirectory.AccountId, account.Id);

                _fileTree.RemoveDirectory(existingDirectory.Path, TrashReason.GoneFromServer);
            }

            _logger.Trace("Account node added", addNode.Path);
            _fileTree.AddOrUpdate(addNode);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to add account");
        }
    }

    /// <summary>
    /// The first accounts pass, run through the gate like any other pass so a stop can cancel it.
    /// </summary>
    private Task InitAsync() => RunPassAsync(SyncAccountsAsync);

    /// <summary>
    /// Reconciles account roots against the fetched list. Example: cloud ids {1, 2} and local roots
    /// {1, 3} lead to root 1 being checked for a rename, account 2 being added and root 3 being
    /// removed.
    /// </summary>
    private async Task SyncAccountsAsync(CancellationToken cancellationToken)
    {
        using var _ = AcquireSyncJob();
        try
        {
            _logger.Trace("Syncing accounts..");
            var sw = Stopwatch.StartNew();
            // Materialised once, so the add/rename loop and the removal set below see the same
            // snapshot.
            var accounts = await _accountsService.GetAccounts();
            var sourceAccounts = accounts.ToList();
            foreach (var account in sourceAccounts)
            {
                // Checked per account; the rethrowing catch at the end lets RunPassAsync log this
                // as a teardown instead of a failure.
                cancellationToken.ThrowIfCancellationRequested();
                var accountNode = _fileTree.FindDirectory(x => x.IsAccountRoot && x.AccountId == account.Id);
                if (accountNode != null)
                {
                    // Awaited here, unlike the RunSync calls in the synchronous handlers.
                    var newNode = await _nodeFactory.CreateAccountDirectory(account);
                    var updatedPath = newNode.Path;
                    var renamed = accountNode.Path != updatedPath;
                    if (renamed)
                    {
                        UpdateAccountPath(accountNode, updatedPath);
                    }
                }
                else
                {
                    EnsureAccountAdded(account);
                }
            }

            // a failed or partial account fetch must not be read as "every account is gone"
            if (sourceAccounts.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Ids collected into a HashSet so each local root costs one lookup.
                var cloudAccountIds = sourceAccounts.Select(x => x.Id).ToHashSet();
                var localAccounts = _fileTree.FindAllDirectories(x => x.IsAccountRoot);
                foreach (var accountsDirectory in localAccounts)
                {
                    if (!cloudAccountIds.Contains(accountsDirectory.AccountId))
                    {
                        _fileTree.RemoveDirectory(accountsDirectory.Path, TrashReason.GoneFromServer);
                        _logger.Info("Account removed", accountsDirectory.Path);
                    }
                }
            }

            sw.Stop();
            // Only logs; the pass still counts as done.
            if (sw.Elapsed > SyncAccountsThreshold)
            {
                _logger.Warn("Sync accounts threshold exceeded", sw.Elapsed, SyncAccountsThreshold);
            }

            _logger.Trace("Syncing accounts done.", sw.Elapsed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // the fetched account snapshot was not acted on completely
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so InitAsync and OnAccountListChanged see
            // a completed pass.
            _logger.LogGenericException(ex, "Failed to sync accounts.");
        }
    }

    /// <summary>
    /// Applies cloud items missing from the local listing. Returns false when any item could not be
    /// placed, which keeps the caller from stamping the directory as synced.
    /// </summary>
    private async Task<bool> SyncCloudOnlySetAsync(IEnumerable<IFile> cloudNodesOutLocal,
        DirectoryNode parentDirectory, IFileNode requestedFrom, CancellationToken cancellationToken)
    {
        var result = true;
        foreach (var cloud in cloudNodesOutLocal)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A pause arriving mid-loop stops the remaining items and reports the set as
            // incomplete.
            if (IsSuspended)
            {
                result = false;
                break;
            }

            // A Deleted record in the sync history for this cloud id blocks re-adding the item,
            // and the set counts as incomplete, so the directory is retried later.
            var historyItems = _syncHistory.GetRecords(cloud.Id);
            if (historyItems.TryGetValue(ChangeTypes.Deleted, out _))
            {
                result = false;
                continue;
            }

            var isDirectory = cloud is Directory;
            // Directories are matched by cloud id directly; documents go through
            // FindDocumentHolder, because several local nodes may hold one document.
            var local = isDirectory ? _fileTree.GetNode(cloud.Id, true) : FindDocumentHolder(cloud.Id);
            if (local == null)
            {
                // Try to find by name and parent (maybe stale path)
                local = _fileTree.GetNode(parentDirectory, cloud.Name, isDirectory);
            }

            // With no match by id or name a new node is built from the cloud item; a TryAdd that
            // returns false counts as incomplete.
            if (local == null)
            {
                if (!await AddCloudNodeToTreeAsync(cloud, parentDirectory))
                {
                    result = false;
                }
                continue;
            }

            // Validate IDs to prevent overwriting a newer node with an older one
            if (local.CloudId != null && local.CloudId != cloud.Id)
            {
                // Found node with same path but different ID, likely stale path claim.
                // Create a new node for the cloud item (Restore Lost)
                _logger.Warn("Local node matched by name has a different CloudId. Creating new node from Cloud.",
                    local, cloud);
                if (!await AddCloudNodeToTreeAsync(cloud, parentDirectory))
                {
                    result = false;
                }
                continue;
            }

            // Any continue below leaves this using block, so the write lock is released before the
            // next item.
            using (_fileLocker.WriteLock(local, requestedFrom))
            {
                // A name-matched node with no local changes is adopted by giving it the cloud id;
                // a node with pending changes is left to the outgoing side.
                var becameNew = local.LocalChanges == ChangeTypes.None;
                if (becameNew)
                {
                    _fileTree.SetCloudId(local, cloud.Id);
                }
                else
                {
                    // a concurrent pass may have linked this node to another cloud id since the lookup above
                    if (local.CloudId != null && local.CloudId != cloud.Id && local.ParentId == cloud.ParentId)
                    {
                        _logger.Warn("Conflicted nodes with different ID detected", local, cloud);
                        result = false;
                        continue;
                    }

                    // This skip does not lower the result, so a node waiting for its own upload
                    // does not hold the directory back.
                    _logger.Info("Skip. Local node is new & not synced yet", local, cloud);
                    continue;
                }
            }

            // After adoption, a differing cloud parent or name means the item was moved or renamed
            // on the server, and UpdateLocation renames the local node to match.
            if (local.CloudParentId != cloud.ParentId || local.Name != cloud.Name)
            {
                if (!UpdateLocation(local, cloud, parentDirectory, requestedFrom))
                    result = false;
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the local node to treat as the holder of a cloud document. Example: holders are a
    /// directory, a document on a temp path and a document on a real path; the directory is
    /// dropped, a warning is logged, and the real-path document is returned. Returns null when no
    /// holder qualifies.
    /// </summary>
    private IFileNode? FindDocumentHolder(long cloudId)
    {
        // The directory filter runs only when a non-document holder is present; otherwise the list
        // is used as returned.
        var holders = _fileTree.FindAllByCloudId(cloudId);
        // a document must never be linked to a directory node
        if (holders.Any(node => !node.IsDocument))
            holders = holders.Where(node => node.IsDocument).ToList();

        if (holders.Count > 1)
        {
            // a Revert puts a historical version back under its own content id, so more than
            // one local node may hold the same cloud document
            var holderPaths = holders.Select(holder => holder.Path).ToList();
            _logger.Warn("Cloud document is held by more than one local node", cloudId, holderPaths);
        }

        // prefer a holder carrying a real (non-temp) name, then one not set aside by a local rename
        return holders.FirstOrDefault(holder => !_tempFileChecker.IsTempFilePath(holder.Path))
               ?? holders.FirstOrDefault(holder => !IsRenamedAsideLocally(holder));
    }

    /// <summary>
    /// The new node is write-locked before insertion, so no other writer touches it while it enters
    /// the tree; TryAdd's false is passed up as an incomplete add.
    /// </summary>
    private async Task<bool> AddCloudNodeToTreeAsync(IFile cloudNode, DirectoryNode parentDirectory)
    {
        var newNode = await CreateFromCloudNodeAsync(cloudNode, parentDirectory);

        using var _ = _fileLocker.WriteLock(newNode);
        return _fileTree.TryAdd(newNode);
    }

    /// <summary>
    /// An IFile that is neither Document nor Directory throws ArgumentOutOfRangeException, which
    /// escapes SyncCloudOnlySetAsync and is logged by SyncChildrenAsync's catch-all.
    /// </summary>
    private async Task<IFileNode> CreateFromCloudNodeAsync(IFile cloudNode, DirectoryNode parentDirectory)
    {
        return cloudNode switch
        {
            Document document => await _nodeFactory.CreateDocument(document, parentDirectory),
            Directory directory => await _nodeFactory.CreateDirectory(directory, parentDirectory, directory.Kind),
            _ => throw new ArgumentOutOfRangeException(nameof(cloudNode), cloudNode, null)
        };
    }

    /// <summary>
    /// CloudParentId is updated before the rename and restored when TryRename refuses. Example:
    /// parent id 10 is set to 20, the rename fails, and the id goes back to 10 with false returned.
    /// An exception is logged and returns true, so it does not mark the pass incomplete by itself.
    /// </summary>
    private bool UpdateLocation(IFileNode localNode, IFile cloudNode, DirectoryNode parentDirectory, IFileNode requestedFrom)
    {
        try
        {
            using var _ = _fileLocker.WriteLock(localNode, requestedFrom);
            var oldParentId = localNode.CloudParentId;

            localNode.CloudParentId = cloudNode.ParentId;

            // The target path is built under the directory being synced, not looked up from the
            // cloud parent id.
            var newPath = StringPathExtensions.Combine(parentDirectory.Path, cloudNode.Name);
            var oldPath = localNode.Path;
            _logger.Debug("Node was moved remotely", localNode, oldPath, newPath);

            if (!_fileTree.TryRename(oldPath, newPath))
            {
                // undo the optimistic parent update: this node is still at its old path
                localNode.CloudParentId = oldParentId;
                _logger.Error("Move from cloud not applied: the target path is held by another node, or the node is no longer at its own path",
                    localNode, cloudNode, newPath);
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Move local node error!", parentDirectory, cloudNode);
            return true;
        }
    }

    /// <summary>
    /// Raised after each pass that got both listings, whether or not every change applied and
    /// whether or not anything changed.
    /// </summary>
    public event EventHandler<DirectoryNode>? DirectoryChildrenSynced;

    /// <summary>
    /// Raised from a sync pass that brought new remote content into a directory's
    /// derived view caches, with the children that same pass changed - and only those.
    /// </summary>
    public event EventHandler<DirectoryContentsChangedEventArgs>? DirectoryContentsChanged;
    /// <summary>
    /// Backed by the shared SyncSuspensionState; only PauseAsync, ResumeAsync and
    /// StopPassesOnceAsync set it here.
    /// </summary>
    public bool IsPaused
    {
        get => _suspension.IsPaused;
        private set => _suspension.IsPaused = value;
    }

    /// <summary>
    /// Checked at the start of most sync entry points and inside SyncCloudOnlySetAsync's loop;
    /// GetSyncStatus reports Paused whenever it is true.
    /// </summary>
    private bool IsSuspended => _suspension.IsSuspended;

    /// <summary>
    /// The flag is set before waiting, so passes starting during the wait bail out at their
    /// IsSuspended checks while running ones finish.
    /// </summary>
    public async Task PauseAsync(CancellationToken cancellationToken = default)
    {
        _logger.Debug("Income sync pausing...");
        IsPaused = true;
        await WaitForSyncOperationsToCompleteAsync(cancellationToken).ConfigureAwait(false);
        _logger.Info("Income sync paused");
    }

    /// <summary>
    /// Clears the disk-full condition as well as the pause, but starts no sync; work resumes on the
    /// next event or request.
    /// </summary>
    public Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        _suspension.ClearDiskFull();
        IsPaused = false;
        _logger.Info("Income sync resumed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A running job takes precedence: a paused worker still finishing a job reports InProgress.
    /// </summary>
    public SyncServiceStatus GetSyncStatus()
    {
        if (IsSyncing)
        {
            return SyncServiceStatus.InProgress;
        }

        return IsSuspended ? SyncServiceStatus.Paused : SyncServiceStatus.Idle;
    }

    /// <summary>
    /// Starts the income sync worker.
    /// </summary>
    public void Run() => Task.Run(InitAsync);

    /// <summary>
    /// Passes are stopped first, blocking for up to PassStopBackstop, so no pass is left running
    /// after the handlers are detached and the gate is disposed.
    /// </summary>
    public void Dispose()
    {
        StopPassesAsync().RunSync();

        _accountsService.AccountSetAdded -= OnAccountSetAdded;
        _accountsService.AccountSetUpdated -= OnAccountSetUpdated;
        _accountsService.AccountSetRemoved -= OnAccountSetRemoved;
        _accountsService.AccountListChanged -= OnAccountListChanged;
        _eventBus.Unsubscribe<DocumentRenamedEvent>(OnDocumentRenamed);
        _eventBus.Unsubscribe<ShutdownFlushRequestedEvent>(OnShutdownFlushRequested);

        _passes.Dispose();
    }

    /// <summary>
    /// Default overload: waits up to thirty seconds for the directory's path lock and names the
    /// directory itself as requestedFrom.
    /// </summary>
    private Task SyncChildrenInternalAsync(DirectoryNode directory, CancellationToken cancellationToken) =>
        SyncChildrenInternalAsync(directory, TimeSpan.FromSeconds(30), directory, cancellationToken);

    /// <summary>
    /// The order of the checks matters. A pending local move or an active hold skips the directory.
    /// The watermark check runs without the lock so an up-to-date directory never queues on the
    /// semaphore, and it runs again under the lock because another pass may have synced the
    /// directory meanwhile.
    /// </summary>
    private async Task SyncChildrenInternalAsync(DirectoryNode directory, TimeSpan timeout, IFileNode requestedFrom,
        CancellationToken cancellationToken)
    {
        if (HasPendingLocalMoveInPath(directory))
        {
            _logger.Warn("Skip directory children sync. Pending local move in path.", directory.Path);
            return;
        }

        if (_syncBackoff.IsHeldBack(directory))
        {
            // a recent sync of this directory did not complete; back off until the hold elapses
            _logger.Trace("Skip directory children sync. Retry held back after an incomplete sync.",
                directory.Path);
            return;
        }

        var (needsToSync, _) = await NeedsToSyncAsync(directory, cancellationToken);
        if (!needsToSync) return;

        NamedSemaphoreLock directoryPathLock;
        try
        {
            // A lock timeout returns before the try/finally below, so it records no hold and no
            // release.
            directoryPathLock = await _namedSemaphore.AcquireLockAsync(directory.Path, timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            _logger.Warn("Skipping sync due to lock timeout",
                timeout, directory.Path);
            return;
        }

        using (directoryPathLock)
        {
            // state may be changed while we are waiting for lock, so check again
            (needsToSync, var cloudTreeUpdatedAt) = await NeedsToSyncAsync(directory, cancellationToken);
            if (!needsToSync) return;
            // Kept only for the trace line; the new stamp comes from cloudTreeUpdatedAt.
            var lastDirectoryTreeSyncAt = directory.CloudTreeUpdatedAt;

            _logger.Trace("Syncing directory..", directory.Path, lastDirectoryTreeSyncAt, cloudTreeUpdatedAt);

            using var _ = AcquireSyncJob();
            var stopwatch = Stopwatch.StartNew();
            var allCloudChangesSynced = false;
            var waitingForPushOnly = false;
            try
            {
                // Taken before the listings are requested; SyncLocalOnlySet compares each node's
                // CloudIdUpdatedAt against it, so a node that got its cloud id during the listing
                // is not taken as deleted.
                var cloudNodesRequestedAt = DateTime.UtcNow;
                OperationMetricScope.MarkCacheMissOnCurrent();
                // An account root is made sure of being loaded before its children are listed.
                if (directory is AccountNode accountRoot)
                    await AwaitUnlessStoppedAsync(accountRoot.EnsureNodeLoadedAsync(_fileTree), cancellationToken);
                var cloudDirectories = await _directoryClient.GetDirectories(directory.AccountId, directory.CloudId.GetValueOrDefault(), true, cancellationToken);
                var cloudDocuments = await _documentClient.GetDocuments(directory.AccountId, directory.CloudId.GetValueOrDefault(), true, cancellationToken);

                // An absent listing is a plain return, and the finally block then holds the
                // directory back, unless the worker is suspended or the pass was cancelled.
                if (cloudDirectories == null || cloudDocuments == null)
                {
                    _logger.Trace("Cloud nodes were not retrieved", _appState.CurrentState.NetworkState, directory.Path);
                    return;
                }

                // a directory listing succeeding means the server is serving reads again;
                // stop pacing background refreshes down
                _rateLimitBackoff.Reset();

                // Read once; the same snapshot feeds the before-image and both sync sets.
                var localNodes = _fileTree.GetChildren(directory.Path);
                // captured before this pass changes the children, so only the changes made by
                // this pass are published afterwards
                var childrenBeforeSync = DirectoryChildrenDiff.Capture(localNodes);
                var localDirectories = localNodes.OfType<DirectoryNode>().ToList();
                var localDocuments = localNodes.OfType<DocumentNode>().ToList();

                // Each set splits its local and cloud lists into local-only, intersection and
                // cloud-only groups.
                var directorySyncSet = new SyncSet<DirectoryNode, Directory>(localDirectories, cloudDirectories);
                var documentSyncSet = new SyncSet<DocumentNode, Document>(localDocuments, cloudDocuments);

                var directoryDeletionsSynced = SyncLocalOnlySet(directorySyncSet.GetLocalOnly(), requestedFrom,
                    cloudNodesRequestedAt, cancellationToken);
                var documentDeletionsSynced = SyncLocalOnlySet(documentSyncSet.GetLocalOnly(), requestedFrom,
                    cloudNodesRequestedAt, cancellationToken);

                // Directory intersection produces no verdict; only the document intersection and
                // the cloud-only adds feed allCloudChangesSynced.
                SyncDirectoryIntersection(directorySyncSet.GetIntersection(), directory, requestedFrom, cancellationToken);

                allCloudChangesSynced = SyncDocumentIntersection(documentSyncSet.GetIntersection(), directory,
                    requestedFrom, cancellationToken);

                if (!await SyncCloudOnlySetAsync(directorySyncSet.GetCloudOnly(), directory, requestedFrom, cancellationToken))
                {
                    allCloudChangesSynced = false;
                }

                if (!await SyncCloudOnlySetAsync(documentSyncSet.GetCloudOnly(), directory, requestedFrom, cancellationToken))
                {
                    allCloudChangesSynced = false;
                }

                // a deletion kept back for local changes not pushed yet leaves the directory
                // un-synced: its watermark is not stamped, and it is held back until the push
                var keptForPush = !directoryDeletionsSynced || !documentDeletionsSynced;
                // Example: every listing change applied but a folder was kept for an unpushed
                // change, so waitingForPushOnly is true, allCloudChangesSynced becomes false, no
                // stamp is written and the finally block picks HoldBackForPush.
                waitingForPushOnly = allCloudChangesSynced && keptForPush;
                if (keptForPush)
                    allCloudChangesSynced = false;

                // Only a fully applied pass moves the directory's watermark forward.
                if (allCloudChangesSynced)
                    FinishDirectorySync(directory, cloudTreeUpdatedAt);

                try
                {
                    // Raised for complete and incomplete passes alike; a subscriber exception is
                    // logged and does not undo the stamp above.
                    DirectoryChildrenSynced?.Invoke(this, directory);
                    RaiseDirectoryContentsChanged(directory, childrenBeforeSync);
                }
                catch (OperationCanceledException)
                {
                    // stop happened mid-publish: the stamp above may already be persisted
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "DirectoryChildrenSynced subscriber failed", directory.Path);
                }
            }
            finally
            {
                // Exactly one verdict per pass: a full sync releases any hold, a cut-short pass
                // records nothing, a pass waiting only on a push gets the push hold, and any other
                // incomplete pass gets a normal hold.
                stopwatch.Stop();

                // a cut-short pass (stop request) carries no verdict: holding back a pass that
                // never requested anything would keep the next real request out of the gate
                if (allCloudChangesSynced)
                    _syncBackoff.Release(directory);
                else if (IsSuspended || cancellationToken.IsCancellationRequested)
                    _logger.Trace("Directory sync cut short; no hold of its own", directory.Path);
                else if (waitingForPushOnly)
                    _syncBackoff.HoldBackForPush(directory);
                else
                    _syncBackoff.HoldBack(directory);

                // Only logs; a slow sync keeps its verdict.
                if (stopwatch.Elapsed > SyncThreshold)
                {
                    _logger.Warn("Directory sync threshold exceeded.",
                        directory.Path, allCloudChangesSynced, SyncThreshold, stopwatch.Elapsed);
                }

                _logger.Trace("Directory sync completed.", directory.Path, allCloudChangesSynced,
                    stopwatch.Elapsed);
            }
        }
    }

    /// <summary>
    /// Costs nothing without subscribers: the after-image is captured only when a handler exists,
    /// and no event is raised when Between finds no changed child.
    /// </summary>
    private void RaiseDirectoryContentsChanged(DirectoryNode directory,
        IReadOnlyList<DirectoryChildState> childrenBeforeSync)
    {
        var handler = DirectoryContentsChanged;
        if (handler == null)
            return;

        var childrenAfterSync = DirectoryChildrenDiff.Capture(_fileTree.GetChildren(directory.Path));
        var changes = DirectoryChildrenDiff.Between(childrenBeforeSync, childrenAfterSync);
        if (changes.Count == 0)
            return;

        _logger.Debug("Directory contents changed by a background refresh",
            directory.Path, changes.Count);
        handler(this, new DirectoryContentsChangedEventArgs(directory, changes));
    }

    /// <summary>
    /// Compares the directory's stamped watermark with the account's current tree watermark and
    /// returns the current one so the caller can stamp it. Example: the directory holds T1 and the
    /// account reports T2, so a sync is needed unless attribution explains every change between T1
    /// and T2.
    /// </summary>
    private async Task<(bool needsToSync, DateTime cloudTreeUpdatedAt)> NeedsToSyncAsync(DirectoryNode directory,
        CancellationToken cancellationToken)
    {
        // Also covers directories of accounts disabled in this session, which SyncChildrenAsync
        // skips for the same reason.
        if (directory.AccountId == 0) return (false, default);     // not inited yet
        if (directory.CloudId == null) return (false, default);    // new local directory

        var account = await AwaitUnlessStoppedAsync(_accountsService.GetAccount(directory.AccountId), cancellationToken);
        if (account == null)
        {
            _logger.Warn("Sync skipped. Account cannot be retrieved.", directory);
            return (false, default);
        }

        var cloudTreeUpdateAt = account.TreeNodesUpdatedAt;
        // Every fetched watermark is reported to attribution before the comparison, including ones
        // that turn out to be unchanged.
        _attribution.ObserveWatermark(directory.AccountId, cloudTreeUpdateAt);

        if (directory.CloudTreeUpdatedAt == cloudTreeUpdateAt)
        {
            return (false, cloudTreeUpdateAt);
        }

        // CloudId is non-null here, since the null case returned above.
        if (_attribution.IsExplainedWithout(directory.AccountId, directory.CloudId!.Value,
                directory.CloudTreeUpdatedAt, cloudTreeUpdateAt))
        {
            _logger.Trace("Sync skipped. The account's tree moved only where we put it.",
                directory.Path);
            return (false, cloudTreeUpdateAt);
        }

        return (true, cloudTreeUpdateAt);
    }

    /// <summary>
    /// Walks up the tree from the directory's path and returns true at the first directory carrying
    /// a Moved local change.
    /// </summary>
    private bool HasPendingLocalMoveInPath(DirectoryNode directory)
    {
        var directoryWithLocalMove = _fileTree.TraverseUp(directory.Path,
            d => d.LocalChanges.HasFlag(ChangeTypes.Moved));
        return directoryWithLocalMove != null;
    }

    /// <summary>
    /// Stamps the watermark under the directory's write lock and persists it through AddOrUpdate;
    /// any exception is logged, so the pass result stays as computed.
    /// </summary>
    private void FinishDirectorySync(DirectoryNode directory, DateTime newCloudTreeUpdatedAt)
    {
        try
        {
            using var _ = _fileLocker.WriteLock(directory);
            if (!_fileTree.Exists(directory.LocalId))
            {
                // a directory that left the tree must not be stamped: storing it again
                // would resurrect it as a new local node
                _logger.Trace("Skip directory sync stamp. Directory left the tree.", directory.Path);
                return;
            }

            var oldCloudTreeUpdatedAt = directory.CloudTreeUpdatedAt;
            directory.CloudTreeUpdatedAt = newCloudTreeUpdatedAt; // do not mark dirty
            // Local clock time, unlike the server-issued watermark above.
            directory.LastSyncTime = DateTime.Now;

            _fileTree.AddOrUpdate(directory);
            _logger.Trace("Directory sync finished", directory.Path, oldCloudTreeUpdatedAt, newCloudTreeUpdatedAt);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Update directory error!", directory);
        }
    }

    /// <summary>
    /// Public entry points all go through RunPassAsync, passing a subject that appears in the
    /// teardown log.
    /// </summary>
    public Task SyncChildren(DirectoryNode directory) => RunPassAsync(
        cancellationToken => SyncChildrenAsync(directory, cancellationToken), directory.Path);

    /// <summary>
    /// Syncs the document's parent first, because that listing may rename, remove or refresh the
    /// document; need, network state and hydration are checked only afterwards.
    /// </summary>
    public async Task<SyncContentResult> SyncContent(IDocumentNode document)
    {
        if (IsSuspended) return SyncContentResult.Skipped;

        var stopwatch = Stopwatch.StartNew();
        try
        {
            await RunPassAsync(cancellationToken => EnsureParentSyncedAsync(document, cancellationToken), document.Path);
            // Re-evaluated after the parent sync, which may have settled the document already.
            if (!NeedsToSyncContent(document))
            {
                return SyncContentResult.Skipped;
            }

            if (_appState.CurrentState.NetworkState == NetworkState.Offline)
            {
                return SyncContentResult.Offline;
            }

            var result = await _contentHydration.EnsureContentAsync(document);
            stopwatch.Stop();

            if (stopwatch.Elapsed > SyncContentThreshold)
                _logger.Warn("Sync content threshold exceeded.", document.Path, stopwatch.Elapsed);

            return result;
        }
        catch (Exception e)
        {
            // Every failure, including one from hydration, becomes SyncContentResult.Error instead
            // of propagating.
            _logger.LogGenericException(e, "Content sync error!", document);
            return SyncContentResult.Error;
        }
    }


    /// <summary>
    /// Syncs the children of each ancestor of the path that exists locally.
    /// </summary>
    public Task SyncParents(string path) => RunPassAsync(
        cancellationToken => SyncParentsAsync(path, cancellationToken), path);


    /// <summary>
    /// The cloud id is the subject for the teardown log.
    /// </summary>
    public Task SyncDirectoryPath(long accountId, long cloudId) => RunPassAsync(
        cancellationToken => SyncDirectoryPathAsync(accountId, cloudId, cancellationToken), cloudId);


    public Task SyncMissingDirectoryPathAsync(long accountId, long directoryId, long cloudId, bool isDirectory)
        => RunPassAsync(
            cancellationToken => SyncMissingDirectoryPathAsync(accountId, directoryId, cloudId, isDirectory,
                cancellationToken), cloudId);

    /// <summary>
    /// False for a null document, and for one lacking a cloud parent id or cloud id, since there is
    /// nothing on the server to fetch then.
    /// </summary>
    private static bool NeedsToSyncContent(IDocumentNode? document)
    {
        return document != null && document.CloudParentId.HasValue && document.CloudId.HasValue &&
               document.NeedsRetrieveContent();
    }

    /// <summary>
    /// Error boundary for one directory: a stop is rethrown, throttling starts a global pause, a
    /// forbidden listing holds only this directory, and any other failure is logged.
    /// </summary>
    private async Task SyncChildrenAsync(DirectoryNode directory, CancellationToken cancellationToken)
    {
        if (IsSuspended) return;

        try
        {
            if (directory.AccountId == 0)
            {
                // disabled on current session -> skip sync
                return;
            }

            // an account root without a cloud id is loaded from the server before its children are listed
            if (directory is AccountNode accountNode && accountNode.CloudId == null)
            {
                try
                {
                    await AwaitUnlessStoppedAsync(accountNode.EnsureNodeLoadedAsync(_fileTree), cancellationToken);
                }
                catch (ServerRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // the server no longer knows the account; drop it like a removed one
                    _logger.Warn("Account root directory not found on server. Removing stale account.",
                        accountNode);
                    // Handled like an account removed by the service, through RemoveAccount.
                    RemoveAccount(directory.AccountId);
                    return;
                }
            }

            await SyncChildrenInternalAsync(directory, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // stop request escaping underneath (EnsureNodeLoadedAsync): not a failed sync
            throw;
        }
        catch (RateLimitedException refused)
        {
            // the server throttled the requests, not this listing: the pacing gate keeps
            // further background refreshes away from the API during the pause
            var pause = _rateLimitBackoff.Observe(refused.RetryAfter);
            if (pause != null)
                _logger.Warn("Listing refused as too many requests; background refreshes paused",
                    directory.Path, pause.Value, refused.RetryAfter);
            else
                _logger.Trace("Listing refused as too many requests during a pause", directory.Path);
        }
        catch (ForbiddenException)
        {
            // Only this directory is held back; other directories keep syncing.
            _syncBackoff.Refuse(directory);
            _logger.Warn("Listing refused as forbidden; directory held back", directory.Path);
        }
        catch (Exception e)
        {
            _logger.LogGenericException(e, "Sync error!", directory);
        }
    }


    private async Task SyncParentsAsync(string path, CancellationToken cancellationToken)
    {
        if (IsSuspended) return;

        // Ancestors missing locally are skipped, and each found one goes through the full
        // SyncChildrenAsync checks.
        var parentPaths = path.GetParentDirectories();
        foreach (var parentPath in parentPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_fileTree.TryGetDirectory(parentPath, out var parent))
                await SyncChildrenAsync(parent, cancellationToken);
        }
    }

    /// <summary>
    /// Loads the given cloud folder from the server and syncs the children of every local folder
    /// on its path, lifting any hold on them first.
    /// </summary>
    private async Task SyncDirectoryPathAsync(long accountId, long cloudId, CancellationToken cancellationToken)
    {
        if (IsSuspended) return;

        // The lookup's result is used only through dir; with no local account root the load is
        // skipped.
        _fileTree.TryGetDirectory(d => d.IsAccountRoot && d.AccountId == accountId, out var dir);
        if (dir != null)
        {
            await AwaitUnlessStoppedAsync(dir.EnsureNodeLoadedAsync(_fileTree), cancellationToken);
        }

        var directory = await AwaitUnlessStoppedAsync(_directoryClient.Get(accountId, cloudId), cancellationToken);
        // A missing directory or one without path ids ends the walk with nothing synced.
        if (directory?.PathIds == null) return;

        foreach (var pathId in directory.PathIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_fileTree.TryGetDirectory(pathId, out var parent))
            {
                continue;
            }

            // Lifting the hold first keeps IsHeldBack from skipping this folder; the watermark
            // check in SyncChildrenInternalAsync still applies.
            _syncBackoff.Release(parent);
            await SyncChildrenAsync(parent, cancellationToken);
        }
    }

    /// <summary>
    /// At most two path walks: one, then, only if the node is still missing by cloud id and the
    /// tracker reports a changed account tree, one more.
    /// </summary>
    private async Task SyncMissingDirectoryPathAsync(long accountId, long directoryId, long cloudId,
        bool isDirectory, CancellationToken cancellationToken)
    {
        if (IsSuspended) return;

        await SyncDirectoryPathAsync(accountId, directoryId, cancellationToken);

        // !!! this changes account tree UpdatedAt value
        // to avoid inifinte loop of account tree update / folder sync check and this node absence in the response
        if (_fileTree.TryGetNode(cloudId, isDirectory, out _)) return;

        // the node is still missing: resync the account if its tree changed, then walk the path again
        var treeChanged =
            await AwaitUnlessStoppedAsync(_accountsTracker.ResyncAccountIfTreeChangedAsync(accountId), cancellationToken);
        if (!treeChanged) return;

        await SyncDirectoryPathAsync(accountId, directoryId, cancellationToken);
    }

    private async Task EnsureParentSyncedAsync(IDocumentNode document, CancellationToken cancellationToken)
    {
        try
        {
            // New local documents and offline state skip the parent listing entirely.
            if (document.IsNewLocal ||
                _appState.CurrentState.NetworkState == NetworkState.Offline) return;

            var parentPath = document.Path.GetParent();
            if (_fileTree.TryGetDirectory(parentPath, out var parent))
            {
                if (parent.IsNewLocal) return;  // do not sync new folders to avoid Restore Lost issue when Create with the same name, untill upload completes
                // A two-second lock wait keeps content requests from queueing behind a long
                // directory sync; the document is passed as requestedFrom to the lock calls.
                await SyncChildrenInternalAsync(parent, TimeSpan.FromSeconds(2), document, cancellationToken);
            }
            else
            {
                _logger.Warn("Parent not found!", parentPath, document);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // stop request escaping underneath: not a failed sync
            throw;
        }
        catch (Exception e)
        {
            _logger.LogGenericException(e, "Failed to sync the parent of a document", document);
        }
    }

    /// <summary>
    /// Directory renames and state changes are applied under each node's write lock; the outcome
    /// does not affect whether the parent gets stamped.
    /// </summary>
    private void SyncDirectoryIntersection(IEnumerable<(DirectoryNode local, Directory cloud)> nodesIntersection, DirectoryNode parentDirectory,
        IFileNode requestedFrom, CancellationToken cancellationToken)
    {
        foreach (var (localNode, cloudNode) in nodesIntersection)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var _ = _fileLocker.WriteLock(localNode, requestedFrom);
            SyncDirectory(localNode, cloudNode, parentDirectory);
        }
    }

    /// <summary>
    /// Returns false when any document was skipped for local changes or an open writer, or when its
    /// rename could not be applied.
    /// </summary>
    private bool SyncDocumentIntersection(IEnumerable<(DocumentNode localDocument, Document cloudDocument)> nodesIntersection,
        DirectoryNode parentDirectory,
        IFileNode requestedFrom, CancellationToken cancellationToken)
    {
        var allSynced = true;
        foreach (var (localDocument, cloudDocument) in SetAsideTempNamedDuplicateHolders(nodesIntersection))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var _ = _fileLocker.WriteLock(localDocument, requestedFrom);
            if (!SyncDocument(localDocument, cloudDocument, parentDirectory))
            {
                allSynced = false;
            }
        }

        return allSynced;
    }

    /// <summary>
    /// When the same cloud document is held by several local nodes (a Revert leaves a version under
    /// its own content id), keep only the holders carrying a real name: a duplicate still under a
    /// temp name would otherwise keep reverting the document's display name to the temp one on
    /// every sync. When every holder is a temp-named one, all of them are synced.
    /// </summary>
    private IEnumerable<(DocumentNode localDocument, Document cloudDocument)> SetAsideTempNamedDuplicateHolders(
        IEnumerable<(DocumentNode localDocument, Document cloudDocument)> nodesIntersection)
    {
        // Groups by cloud document id. Example: id 42 paired with a real-path node and a temp-path
        // node yields only the real-path pair; a group of only temp-path nodes yields all of them.
        foreach (var holders in nodesIntersection.GroupBy(pair => pair.cloudDocument.Id))
        {
            var pairs = holders.ToList();
            if (pairs.Count == 1)
            {
                yield return pairs[0];
                continue;
            }

            var realNameHolders = pairs.Where(pair => !_tempFileChecker.IsTempFilePath(pair.localDocument.Path))
                .ToList();

            var cloudId = holders.Key;
            var holderPaths = pairs.Select(pair => pair.localDocument.Path).ToList();
            _logger.Warn("Cloud document is held by more than one local node", cloudId, holderPaths);
            foreach (var pair in (realNameHolders.Count > 0) ? realNameHolders : pairs)
                yield return pair;
        }
    }

    /// <summary>
    /// True means this document does not stop the directory from being stamped; pending local
    /// changes and open writers return false so the directory is retried.
    /// </summary>
    private bool SyncDocument(DocumentNode localDocument, Document cloudDocument, DirectoryNode parentDirectory)
    {
        if (localDocument.ContentState.HasFlag(ContentSyncStates.ChangedLocally))
        {
            // a local change rejected by upload validation does not hold the directory sync back
            if (localDocument.ContentState.HasFlag(ContentSyncStates.ValidationError))
            {
                _logger.Debug("Skip. Document has local changes rejected by upload validation", localDocument);
                return true;
            }

            _logger.Debug("Skip. Document has local changes", localDocument);
            return false;
        }

        if (localDocument.IsLockedForWrite)
        {
            _logger.Debug("Skip. Document is opened for writing", localDocument);
            return false;
        }

        // Content state is refreshed even when the rename failed; the return value reflects only
        // the path.
        var hasPathSynced = SyncNodePath(localDocument, cloudDocument, parentDirectory);
        UpdateDocumentContent(localDocument, cloudDocument);

        return hasPathSynced;
    }

    /// <summary>
    /// Lifts an earlier DeletedOnServer mark when the server lists the directory again, then syncs
    /// its name.
    /// </summary>
    private void SyncDirectory(DirectoryNode localNode, Directory cloudNode, DirectoryNode parentDirectory)
    {
        if (localNode.DeletedOnServer)
        {
            // the server lists the directory it refused to delete again -
            // the earlier refusal is lifted
            _logger.Info("Directory the server refused a push for is listed again", localNode);
            localNode.DeletedOnServer = false;
            _fileTree.AddOrUpdate(localNode);
        }

        SyncNodePath(localNode, cloudNode, parentDirectory);

        // do not mark directory as modified to avoid repeat directory sync for every sub-directory
        if (localNode.CloudTreeUpdatedAt == default)
        {
            // Only a directory never stamped by FinishDirectorySync is marked ChangedRemotely;
            // stamped ones rely on their own watermark check.
            localNode.ContentState = ContentSyncStates.ChangedRemotely;
        }
    }

    /// <summary>
    /// Nothing happens when the names match or a local rename is pending. For documents
    /// CloudUpdatedAt is set before the rename and restored if TryRename refuses. An exception is
    /// logged and returns true.
    /// </summary>
    private bool SyncNodePath(IFileNode? localNode, IFile? cloudNode, DirectoryNode directory)
    {
        try
        {
            if (localNode!.Name == cloudNode!.Name || localNode.LocalChanges.HasFlag(ChangeTypes.Renamed))
                return true;

            if (IsRenamedAsideLocally(localNode))
            {
                // a local rename set this document aside under a temp name and its commit is
                // still in flight: applying the old cloud name here would flip it straight
                // back, and the in-flight commit settles the node on its own
                _logger.Warn("Skip. Cloud rename not applied to a document a local rename set aside under a temp name",
                    localNode, cloudNode);
                return true;
            }

            var oldCloudUpdatedAt = localNode.CloudUpdatedAt;
            if (localNode.IsDocument)
            {
                var cloudDocument = cloudNode as Document;
                localNode.CloudUpdatedAt = cloudDocument!.UpdatedAt;
            }

            _logger.Debug("Node was renamed on cloud", localNode, cloudNode, directory);

            var newLocalPath = StringPathExtensions.Combine(directory.Path, cloudNode.Name);
            if (!_fileTree.TryRename(localNode.Path, newLocalPath))
            {
                // undo the optimistic cloudUpdatedAt update: this node was not renamed
                localNode.CloudUpdatedAt = oldCloudUpdatedAt;
                _logger.Error("Rename from cloud not applied: the target path is held by another node, or the node is no longer at its own path",
                    localNode, cloudNode, newLocalPath);
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Rename local node error!", localNode, cloudNode, directory);
            return true;
        }
    }

    /// <summary>
    /// Example: a document now on a temp path whose OldPath is a real path is set aside; if OldPath
    /// is null or also a temp path, it is not.
    /// </summary>
    private bool IsRenamedAsideLocally(IFileNode localNode) =>
        localNode.IsDocument && _tempFileChecker.IsTempFilePath(localNode.Path) &&
        localNode.OldPath is { } oldPath && !_tempFileChecker.IsTempFilePath(oldPath);

    /// <summary>
    /// Temp files are skipped; otherwise the content state is taken from the cloud document, the
    /// change is propagated to ancestors, and the tree is saved after every document.
    /// </summary>
    private void UpdateDocumentContent(DocumentNode localDocument, Document cloudDocument)
    {
        try
        {
            if (_tempFileChecker.IsTempFile(localDocument))
            {
                _logger.Warn("Detected temp file. Sync skipped.", localDocument);
                return;
            }

            localDocument.UpdateContentState(cloudDocument);
            _fileTree.PropagateChangesUp(localDocument.Path);
            _fileTree.Save();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Update local node error!", localDocument, cloudDocument);
        }
    }

    /// <summary>
    /// Synchronizes children which do not exist on cloud
    /// </summary>
    /// <returns>true unless a directory was kept because it holds local changes not pushed yet</returns>
    private bool SyncLocalOnlySet(IEnumerable<IFileNode> localNodesOutCloud,
        IFileNode requestedFrom, DateTime cloudNodesRequestedAt, CancellationToken cancellationToken)
    {
        // Removal must be strictly synchronous.
        var result = true;
        // Check order: new local nodes, a cloud id assigned after the listing request, local
        // moves, content changes, pending changes beneath a directory, renamed-aside documents and
        // open writers each keep the node. Only the pending-changes case lowers the result.
        foreach (var localNode in localNodesOutCloud)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (localNode.IsNewLocal)
            {
                _logger.Trace("New local file. Do nothing", localNode);
                continue;
            }

            // Held until the iteration ends, across the removal.
            using var _ = _fileLocker.WriteLock(localNode, requestedFrom);
            // do not use TryWriteLockAsync! we need to wait
            if (localNode.CloudIdUpdatedAt > cloudNodesRequestedAt)
            {
                _logger.Info("Skip income sync. Node cloudId changed after income sync started", localNode);
                continue;
            }

            if (localNode.LocalChanges.HasFlag(ChangeTypes.Moved))
            {
                _logger.Info("Skip income sync. Node was moved locally", localNode);
                continue;
            }

            if (localNode.LocalChanges.HasFlag(ChangeTypes.Content))
            {
                _logger.Info("Skip income sync. Document has local changes.", localNode);
                continue;
            }

            // an unpushed change anywhere underneath (e.g. a new file created inside) must keep
            // its folder: deleting it would lose the data
            if (localNode is DirectoryNode localDirectory && HasPendingLocalChanges(localDirectory))
            {
                _logger.Info("Skip income sync. Directory holds local changes not pushed yet", localNode);
                result = false;
                continue;
            }

            // a local rename set the document aside under a temp name while its commit is
            // still in flight - the commit settles the node once it lands
            if (IsRenamedAsideLocally(localNode))
            {
                _logger.Info("Skip income sync. A local rename set the document aside under a temp name",
                    localNode);
                continue;
            }
               
            if (localNode is DocumentNode { IsLockedForWrite: true })
            {
                _logger.Warn("Skip income sync. Has writing lock", localNode);
                continue;
            }

            _logger.Debug("Node removed on cloud. Remove locally", localNode);
            // Only nodes passing every check above are removed, with reason GoneFromServer.
            RemoveLocalNode(localNode, requestedFrom);
        }

        return result;
    }

    /// <summary>
    /// Document nodes go through RemoveDocument; every other node type is removed as a directory.
    /// Exceptions are logged, so the caller's loop continues.
    /// </summary>
    private void RemoveLocalNode(IFileNode localNode, IFileNode requestedFrom)
    {
        try
        {
            using var _ = _fileLocker.WriteLock(localNode, requestedFrom);
            switch (localNode)
            {
                case DocumentNode:
                    _fileTree.RemoveDocument(localNode.Path, TrashReason.GoneFromServer);
                    break;
                default:
                    _fileTree.RemoveDirectory(localNode.Path, TrashReason.GoneFromServer);
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Remove local node error!", localNode);
        }
    }

    /// <summary>
    /// True when the directory itself or anything beneath it holds local state not yet pushed -
    /// an unsynced local change or a node still awaiting its server-assigned id - even if
    /// neither flag has propagated up to the directory.
    /// </summary>
    private bool HasPendingLocalChanges(DirectoryNode directory) =>
        !directory.DeletedOnServer &&
        (directory.LocalChanges != ChangeTypes.None ||
         _fileTree.GetSubtree(directory.Path)
             .Where(node => node.IsNewLocal || node.LocalChanges != ChangeTypes.None)
             .Any(node => !IsUnderDirectoryDeletedOnServer(node, directory)));

    /// <summary>
    /// True when <paramref name="node"/> lies below a directory the server refused to delete:
    /// changes there are moot and must not keep the directory they live under from syncing.
    /// The walk goes up by path rather than by parent link, which can point at a node no longer in its place.
    /// </summary>
    private bool IsUnderDirectoryDeletedOnServer(IFileNode node, DirectoryNode top)
    {
        // Starts from the node's parent path, so the node itself is not tested for
        // DeletedOnServer.
        var holder = Path.GetDirectoryName(node.Path);
        if (string.IsNullOrEmpty(holder)) return false; // the account root: no directory above it

        var refused = _fileTree.TraverseUp(holder, directory => directory.DeletedOnServer);
        return refused != null;
    }

    /// <summary>
    /// Idempotent: the first call creates the stop task under the lock, and later calls return that
    /// same task.
    /// </summary>
    private Task StopPassesAsync()
    {
        lock (_stopLock)
            return _passesStopped ??= StopPassesOnceAsync();
    }

    /// <summary>
    /// Pausing first makes running passes bail out at their next IsSuspended check while the gate
    /// closes. The in-flight count is read before closing, for the stop log.
    /// </summary>
    private async Task StopPassesOnceAsync()
    {
        IsPaused = true;

        var stopwatch = Stopwatch.StartNew();
        var cancelledPasses = _passes.InFlight;
        try
        {
            // WaitAsync throws TimeoutException after the backstop, but the close itself keeps
            // running.
            await _passes.CloseAsync().WaitAsync(PassStopBackstop).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // a pass that does not stop in time must not hold up host cleanup and
            // everything ordered after this worker
            var passesStillRunning = _passes.InFlight;
            _logger.Error(
                "Income sync passes did not stop after cancellation",
                passesStillRunning, PassStopBackstop);
            // The returned task completes normally, so Dispose and the shutdown flush go on.
            return;
        }

        var elapsedMs = stopwatch.ElapsedMilliseconds;
        _logger.Info("Income sync stopped", cancelledPasses, elapsedMs);
    }

    /// <summary>
    /// Adds the cached stop task to the flush list so the host can await it; a later Dispose reuses
    /// the same task.
    /// </summary>
    private void OnShutdownFlushRequested(ShutdownFlushRequestedEvent ev) => ev.FlushTasks.Add(StopPassesAsync());

    // every pass runs under the gate's token: stopping the passes cancels the whole group
    private async Task RunPassAsync(Func<CancellationToken, Task> pass,
        object? subject = null, [CallerMemberName] string entryPoint = "")
    {
        // A refused entry returns a completed task, so callers cannot tell a skipped pass from a
        // finished one.
        if (!_passes.TryEnter(out var ticket)) return;
        using var ticketScope = ticket;

        try
        {
            // Cancellation from the ticket's token ends here as a trace; any other exception,
            // including a cancellation from another token, reaches the caller.
            await pass(ticket.Token);
        }
        catch (OperationCanceledException) when (ticket.Token.IsCancellationRequested)
        {
            // teardown interrupted the work; nothing is requeued here
            _logger.Trace("Sync pass stopped by teardown", entryPoint, subject);
        }
    }

    /// <summary>
    /// Waits for a lookup unless the token fires; a lookup left behind then has its fault
    /// observed and logged instead of surfacing later as an unobserved task exception.
    /// </summary>
    private async Task<T> AwaitUnlessStoppedAsync<T>(Task<T> lookup, CancellationToken cancellationToken)
    {
        try
        {
            // WaitAsync stops waiting when the token fires but does not cancel the lookup, which
            // keeps running on its own.
            return await lookup.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            ObserveLeftBehind(lookup);
            throw;
        }
    }

    private async Task AwaitUnlessStoppedAsync(Task lookup, CancellationToken cancellationToken)
    {
        try
        {
            await lookup.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            ObserveLeftBehind(lookup);
            throw;
        }
    }

    /// <summary>
    /// Together the two options let the continuation run only for a faulted lookup; reading
    /// Exception marks the fault as observed before it is logged at debug level.
    /// </summary>
    private void ObserveLeftBehind(Task lookup)
    {
        lookup.ContinueWith(
            leftBehind => _logger.Debug("A lookup left behind by a stopped sync pass failed", leftBehind.Exception),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
