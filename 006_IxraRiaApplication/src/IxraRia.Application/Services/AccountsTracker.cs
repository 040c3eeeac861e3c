/*
 * Keeps a local account cache in step with the server by two routes: pushed messages from the
 * cable client and a background loop that sweeps accounts changed since a moving watermark. Both
 * routes turn what they learn into an AccountChangeInfo and pass it to ProcessAccountChangesAsync,
 * which writes the caches under one shared semaphore and raises AccountsChanged with only the
 * accounts it actually stored. StartAsync launches the cable run and the polling loop under a
 * lifecycle lock. Network restoration and cable reconnection wake the loop early through an
 * auto-reset event. Dispose sets a flag first, then stops, waits out polling and per-account
 * resyncs with timeouts, and only then detaches handlers and releases handles.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using IxraRia.Analytics;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Interfaces;
using IxraRia.DataAccess.Messaging;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.Application.Services;

/// <summary>
/// Event handlers are attached in the constructor and detached only in Dispose, so pushes are
/// handled even before StartAsync and until the instance is disposed.
/// </summary>
internal class AccountsTracker : IAccountsTracker, IDisposable
{
    // Channel name that we subscribe to when connect CableClient
    internal const string ClientsChannelName = "ClientsChannel";

    /// <summary>
    /// Passed to GetAccountsArgs on every sweep request; updatedFrom is the only other argument
    /// that changes between sweeps.
    /// </summary>
    private const int AccountsBatchSize = 50;
    /// <summary>
    /// The longest the polling loop waits between sweeps when nothing wakes it earlier.
    /// </summary>
    private const int PollingIntervalMinutes = 10;

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IAnyCableClient _anyCableClient;
    private readonly IAccountClient _accountClient;

    private readonly IAccountCache _accountCache;
    private readonly IDirectoryCache _directoryCache;
    private readonly IDocumentCache _documentCache;
    private readonly IReconnectReindexTolerance _reindexTolerance;

    private readonly INetworkStatusNotifier _networkStatus;

    /// <summary>
    /// A one-slot gate around every cache write (remove, update, tree change), so concurrent
    /// pushes, sweeps and resyncs cannot interleave their drop-and-store steps.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly TimeProvider _timeProvider;

    // A signal raised while nobody is waiting must still mean "fetch now".
    private readonly AutoResetEvent _pollingResetEvent = new(false);
    /// <summary>
    /// Dispose sets the flag under this lock, and StartAsync checks it and creates its work under
    /// the same lock.
    /// </summary>
    private readonly object _lifecycleLock = new();

    /// <summary>
    /// One lazy resync task per account id. ExecutionAndPublication makes the factory run at most
    /// once per stored entry, so concurrent callers share one server request.
    /// </summary>
    private readonly ConcurrentDictionary<long, Lazy<Task<bool>>> _accountResyncs = [];

    /// <summary>
    /// Read by WaitForNextPollAsync as the delay between scheduled sweeps.
    /// </summary>
    internal static readonly TimeSpan PollingInterval = TimeSpan.FromMinutes(PollingIntervalMinutes);

    // Ten minutes rather than a few seconds, so the sweep also overlaps the last one.
    internal static readonly TimeSpan SweepOverlap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Each of the three waits in Dispose uses this timeout on its own, so Dispose can block for up
    /// to about three times this value.
    /// </summary>
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

    private Task _anyCableRunTask;
    /// <summary>
    /// The unwrapped task of the whole polling loop; Dispose waits on it after stopping.
    /// </summary>
    private Task _pollingTask;
    private CancellationTokenSource _cancellationTokenSource;
    private bool _isStarted;

    // Set at the start of disposal. No new work – new cancellation sources, resync entries, polling –
    // is created after it, so whatever is still in flight can be waited out.
    private volatile bool _disposed;

    /// <summary>
    /// The handlers are attached here, before any start, so they must work whether or not the
    /// tracker is running.
    /// </summary>
    public AccountsTracker(
        IAnyCableClient anyCableClient,
        IAccountClient accountClient,
        IAccountCache accountCache,
        IDirectoryCache directoryCache,
        IDocumentCache documentCache,
        IReconnectReindexTolerance reindexTolerance,
        INetworkStatusNotifier networkStatus,
        TimeProvider timeProvider)
    {
        _anyCableClient = anyCableClient;
        _accountClient = accountClient;
        _accountCache = accountCache;
        _directoryCache = directoryCache;
        _documentCache = documentCache;
        _reindexTolerance = reindexTolerance;
        _networkStatus = networkStatus;
        _timeProvider = timeProvider;

        _anyCableClient.MessageReceived += OnMessageReceived;
        _anyCableClient.ConnectionStateChanged += OnCableConnectionStateChanged;
        _networkStatus.Changed += OnNetworkStatusChanged;
    }

    /// <summary>
    /// Set to true at the top of every loop pass and back to false only when the loop ends through
    /// an exception or cancellation.
    /// </summary>
    public bool IsPolling { get; private set; }
    public event EventHandler<AccountsChangedEventArgs> AccountsChanged;

    /// <summary>
    /// Throws while already started. After StopAsync it can be called again, and it builds a fresh
    /// cancellation source and a fresh polling loop.
    /// </summary>
    public async Task StartAsync()
    {
        if (_isStarted)
        {
            throw new InvalidOperationException("Already started");
        }

        _logger.Trace("Starting account tracker ...", _anyCableClient.State);
        // Hands control back to the caller before any start work is done.
        await Task.Yield();

        // A source left over from an earlier start is cancelled again before it is replaced, so a
        // loop still holding the old token ends.
        if (_cancellationTokenSource != null)
        {
            await _cancellationTokenSource.CancelAsync().ConfigureAwait(false);
        }

        // Either the start finishes before Dispose sets the flag, and Dispose then stops it, or
        // the start sees the flag and creates nothing.
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                _logger.Debug("Account tracker was disposed before it started; nothing is started.");
                return;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // The token only keeps the run from starting if it is already cancelled; RunAsync
            // itself gets no token, so the cable is stopped through _anyCableClient.StopAsync.
            _anyCableRunTask = Task.Run(() => _anyCableClient.RunAsync(), _cancellationTokenSource.Token);

            InitPolling(_cancellationTokenSource.Token);
            // Set last, inside the lock, so StopAsync and Dispose see a started tracker only once
            // its source and tasks exist.
            _isStarted = true;
        }
    }

    /// <summary>
    /// Does nothing when not started. It cancels the polling token before stopping the cable
    /// client.
    /// </summary>
    public async Task StopAsync()
    {
        if (!_isStarted)
        {
            return;
        }

        _logger.Trace("Stopping account tracker ...", _anyCableClient.State);

        if (_cancellationTokenSource != null)
        {
            await _cancellationTokenSource.CancelAsync().ConfigureAwait(false);
        }

        await _anyCableClient.StopAsync().ConfigureAwait(false);

        _logger.Trace("Stopped", _anyCableClient.State);
        _isStarted = false;
    }

    /// <summary>
    /// After disposal it returns false without adding an entry. Otherwise callers for the same id
    /// get the same underlying task until it completes.
    /// </summary>
    public Task<bool> ResyncAccountIfTreeChangedAsync(long accountId)
    {
        if (_disposed)
        {
            return Task.FromResult(false);
        }

        // Only the Lazy is built here; the server request starts when AwaitResyncAsync reads
        // Value. If two callers race, GetOrAdd hands both the one stored Lazy, so only that one
        // runs.
        var resync = _accountResyncs.GetOrAdd(
            accountId,
            static (id, tracker) => new Lazy<Task<bool>>(
                () => tracker.ResyncAccountAsync(id),
                LazyThreadSafetyMode.ExecutionAndPublication),
            this);

        return AwaitResyncAsync(accountId, resync);
    }

    public void Dispose()
    {
        //Заводится ли новая работа – проверяется и утверждается под той же блокировкой:
        //так новый источник отмены, запись о ресинке или запуск не могут просочиться между
        //установкой флага и разбором того, что уже было создано.
        lock (_lifecycleLock)
        {
            _disposed = true;
        }

        // StopAsync runs on the thread pool and is waited for synchronously; a timeout is only
        // logged, and disposal carries on.
        if (!Task.Run(StopAsync).Wait(DefaultStopTimeout))
        {
            _logger.Warn($"Failed to stop account tracker for '{DefaultStopTimeout}'.");
        }

        var pollingTask = _pollingTask;
        // WhenAny against a delay gives a bounded wait that does not throw even if the loop task
        // ended faulted.
        if (pollingTask is not null && !ReferenceEquals(Task.WhenAny(pollingTask, Task.Delay(DefaultStopTimeout)).Result, pollingTask))
        {
            _logger.Warn("The polling loop did not stop in time.", DefaultStopTimeout);
        }

        // Only entries whose Value was created have a running request; entries never started are
        // skipped.
        var inFlightResyncs = _accountResyncs.Values
            .Where(resync => resync.IsValueCreated)
            .Select(resync => resync.Value)
            .ToArray();
        if (inFlightResyncs.Length > 0)
        {
            try
            {
                // Wait throws an AggregateException when any resync faulted, which the catch below
                // logs.
                if (!Task.WhenAll(inFlightResyncs).Wait(DefaultStopTimeout))
                {
                    _logger.Warn("Failed to wait out in-flight account resyncs.", DefaultStopTimeout);
                }
            }
            catch (AggregateException ex)
            {
                _logger.Warn(ex, "An in-flight account resync failed during dispose.");
            }
        }

        // Handlers are detached, and the semaphore and event disposed, only after the waits above,
        // so work that finished within the timeouts no longer uses them.
        _networkStatus.Changed -= OnNetworkStatusChanged;
        _anyCableClient.ConnectionStateChanged -= OnCableConnectionStateChanged;
        _anyCableClient.MessageReceived -= OnMessageReceived;
        _cancellationTokenSource?.Dispose();
        _semaphore.Dispose();
        _pollingResetEvent.Dispose();
    }

    /// <summary>
    /// Compares each cached account with the cloud one that has the same Id. A cached account
    /// missing from the cloud list counts as Deleted only on a full sweep (updatedFrom null),
    /// because an incremental sweep returns only recently updated accounts. Example: cached {1, 2}
    /// and a full sweep returning {1} gives Deleted for 2; the same reply to an incremental sweep
    /// leaves 2 alone.
    /// </summary>
    internal Dictionary<AccountChangeType, List<Account>> GetChangesSet(
        IReadOnlyCollection<Account> cloudAccounts,
        List<Account> cachedAccounts,
        DateTime? updatedFrom)
    {
        var changes = new Dictionary<AccountChangeType, List<Account>>();

        foreach (var cachedAccount in cachedAccounts)
        {
            // A linear search for every cached account, so the cost grows with cached count times
            // cloud count.
            var cloudAccount = cloudAccounts.FirstOrDefault(acc => acc.Id == cachedAccount.Id);

            var changeType = AccountChangeType.None;
            if (cloudAccount is not null)
            {
                changeType = CompareAccounts(cachedAccount, cloudAccount);
            }
            else if (updatedFrom is null)
            {
                changeType = AccountChangeType.Deleted;
            }

            if (changeType == AccountChangeType.None)
            {
                continue;
            }

            // The cloud version is reported when there is one; a Deleted entry reports the cached
            // account.
            var changedAccount = cloudAccount ?? cachedAccount;

            if (!changes.ContainsKey(changeType))
            {
                changes[changeType] = [];
            }

            changes[changeType].Add(changedAccount);
        }

        // Created is decided with Account's Equals rather than the Id lookup used above, so what
        // counts as new follows that equality.
        var created = cloudAccounts.Where(c => !cachedAccounts.Any(cached => Equals(cached, c))).ToList();
        if (created.Any())
        {
            changes[AccountChangeType.Created] = created;
        }

        return changes;
    }

    /// <summary>
    /// Missing or default UpdatedAt values are skipped and the rest are converted to UTC. Example:
    /// values null, t1 and t2 with t2 later give t2; an empty or null input gives null.
    /// </summary>
    private static DateTime? NewestUpdatedAt(IEnumerable<Account> cloudAccounts) =>
        (cloudAccounts ?? Array.Empty<Account>())
        .Select(account => account.UpdatedAt.GetValueOrDefault())
        .Where(updatedAt => updatedAt != default)
        .Select(updatedAt => (DateTime?)updatedAt.ToUniversalTime())
        .Max();

    /// <summary>
    /// A null candidate never replaces a value, and a later candidate always wins, so the watermark
    /// only moves forward.
    /// </summary>
    private static DateTime? Later(DateTime? current, DateTime? candidate)
    {
        if (candidate is null) return current;
        if (current is null) return candidate;
        return candidate > current ? candidate : current;
    }

    private static bool IsNetworkUnavailable(Exception exception) =>
        exception is RequestCancelledException cancelled
        && cancelled.Reason == RequestCancellationReason.ServerOffline;

    /// <summary>
    /// Unwrap makes _pollingTask complete when the async loop ends, not when its first synchronous
    /// part returns.
    /// </summary>
    private void InitPolling(CancellationToken cancellationToken)
    {
        _pollingTask = Task.Factory.StartNew(
            () => PollChangesAsync(cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// sweptThrough is the newest UpdatedAt seen so far, and null means the next sweep is a full
    /// one. While overlapOwed is true, each request reaches SweepOverlap back before the watermark.
    /// It is cleared once a sweep that started at least SweepOverlap after the watermark last moved
    /// brings nothing newer. Example: the watermark moves at T; a sweep asked at T+5 with nothing
    /// newer keeps the overlap, and one asked at T+10 with nothing newer drops it.
    /// </summary>
    private async Task PollChangesAsync(CancellationToken cancellationToken)
    {
        DateTime? sweptThrough = null;
        long sweptThroughMovedAt = 0;
        var overlapOwed = true;

        try
        {
            _logger.Trace("Polling started");

            while (true)
            {
                IsPolling = true;
                cancellationToken.ThrowIfCancellationRequested();

                var askedAt = _timeProvider.GetTimestamp();
                // Subtracting from a null watermark stays null, so the first request, and any
                // request before anything has been seen, is a full sweep.
                var updatedFrom = overlapOwed ? sweptThrough - SweepOverlap : sweptThrough;
                IReadOnlyCollection<Account> processed;
                try
                {
                    // A failed fetch is logged and retried after the next wait with the same
                    // updatedFrom, because the watermark has not moved.
                    processed = await Task.Run(
                        () => FetchAndProcessChangesAsync(updatedFrom, cancellationToken),
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogGenericException(ex, "Polling fetch failed");
                    await WaitForNextPollAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    continue;
                }

                // processed can be null if the client returns null; NewestUpdatedAt treats that as
                // empty, and the overlap rule below then leaves overlapOwed as it is.
                var reached = Later(sweptThrough, NewestUpdatedAt(processed));
                if (reached != sweptThrough)
                {
                    sweptThrough = reached;
                    sweptThroughMovedAt = _timeProvider.GetTimestamp();
                    overlapOwed = true;
                }
                else if (overlapOwed && processed is not null
                    && _timeProvider.GetElapsedTime(sweptThroughMovedAt, askedAt) >= SweepOverlap)
                {
                    overlapOwed = false;
                }

                // Recorded after every successful sweep, including one that changed nothing. Early
                // wakes in WaitForNextPollAsync wait on the same tolerance object.
                _reindexTolerance.MarkReindexed();

                await WaitForNextPollAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is how StopAsync ends the loop.
            _logger.Warn("Polling was cancelled");
            IsPolling = false;
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Polling failed");
            IsPolling = false;
        }
    }

    /// <summary>
    /// Blocks the calling thread in WaitAny on three handles: the reset event, the token's handle
    /// and the interval delay's handle. When several are signalled at once, WaitAny returns the
    /// lowest index, so a pending wake request beats an elapsed interval.
    /// </summary>
    private async Task WaitForNextPollAsync(CancellationToken cancellationToken)
    {
        using var intervalCancellation = new CancellationTokenSource();
        // Passing _timeProvider lets a fake TimeProvider drive the interval.
        var interval = Task.Delay(PollingInterval, _timeProvider, intervalCancellation.Token);
        // The delay task's wait handle becomes signalled when the interval has elapsed.
        var intervalElapsed = ((IAsyncResult)interval).AsyncWaitHandle;

        WaitHandle[] wakers = [_pollingResetEvent, cancellationToken.WaitHandle, intervalElapsed];
        int signalled;
        try
        {
            signalled = WaitHandle.WaitAny(wakers);
        }
        finally
        {
            // Cancels the delay when the wait ended some other way, so its timer does not run on
            // until the interval is up.
            await intervalCancellation.CancelAsync().ConfigureAwait(false);
        }

        // A plain scheduled sweep skips the reindex tolerance wait.
        if (ReferenceEquals(wakers[signalled], intervalElapsed))
        {
            return;
        }

        // An early wake caused by the token throws here. A wake from the reset event must first
        // pass the reindex tolerance, which can hold the sweep back until the token is cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        await _reindexTolerance.WaitUntilAllowedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The cache snapshot is taken before the server request. Cache writes made by pushes during
    /// the request are therefore compared against the older snapshot. The raw cloud list is
    /// returned so the caller can advance its watermark.
    /// </summary>
    private async Task<IReadOnlyCollection<Account>> FetchAndProcessChangesAsync(DateTime? updatedFrom, CancellationToken cancellationToken)
    {
        var cachedAccounts = GetCachedAccounts();
        var cloudAccounts = await GetCloudAccountsAsync(updatedFrom);

        // Checked after the network call and before any cache write.
        cancellationToken.ThrowIfCancellationRequested();

        var changesSet = GetChangesSet(cloudAccounts, cachedAccounts, updatedFrom);

        foreach (var changeSet in changesSet)
        {
            await ProcessAccountChangesAsync(new AccountChangeInfo(changeSet.Value, changeSet.Key));
        }

        return cloudAccounts;
    }

    /// <summary>
    /// Exceptions are logged rather than thrown back into the notifier. The Aborted check runs on
    /// both loss and restoration of the network.
    /// </summary>
    private void OnNetworkStatusChanged(bool isConnected)
    {
        try
        {
            if (isConnected)
            {
                _logger.Info("Connection restored");
                _pollingResetEvent.Set();
            }
            else
            {
                _logger.Warn("Connection lost");
            }

            _logger.DebugCallerName(_anyCableClient.State);

            // Если стейт стал Aborted — inner loop завершён, только Reconnect может перезапустить.
            if (_anyCableClient.State == WebSocketState.Aborted) _anyCableClient.Reconnect();
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Failed to process Network status changed to {isConnected}");
        }
    }

    /// <summary>
    /// Only a transition to connected wakes the loop, so a sweep follows each reconnection instead
    /// of waiting out the interval.
    /// </summary>
    private void OnCableConnectionStateChanged(object sender, CableConnectionEventArgs eventArgs)
    {
        if (!eventArgs.IsConnected)
        {
            return;
        }

        _logger.Info("Cable connected; an account sweep is asked for.");
        _pollingResetEvent.Set();
    }

    /// <summary>
    /// A tree marker mismatch wins over field changes. If fields differ but the cached copy claims
    /// a later UpdatedAt, the change is reported as an impossible event and dropped, so a sweep
    /// never rolls the cache back. If either UpdatedAt is null, the comparison is false and the
    /// result is Updated.
    /// </summary>
    private AccountChangeType CompareAccounts(Account localAccount, Account cloudAccount)
    {
        if (localAccount.TreeNodesUpdatedAt != cloudAccount.TreeNodesUpdatedAt)
        {
            return AccountChangeType.TreeChanged;
        }

        if (localAccount.FieldsDiffer(cloudAccount))
        {
            if (localAccount.UpdatedAt > cloudAccount.UpdatedAt)
            {
                ApplicationAnalytics.Service?.LogImpossibleEventAction("AccountsTracker: cached account is updated later than it's cloud version");
                return AccountChangeType.None;
            }

            return AccountChangeType.Updated;
        }

        return AccountChangeType.None;
    }

    /// <summary>
    /// Full accounts are used as given, while ids only (from pushes) are reloaded from the server
    /// unless the change is a deletion. Ids the server no longer returns are processed as Deleted
    /// and removed from the list. TreeChanged also drops the directory and document caches, and
    /// every other non-delete type is stored like an update. The event lists only accounts actually
    /// stored.
    /// </summary>
    private async Task ProcessAccountChangesAsync(AccountChangeInfo changeInfo)
    {
        List<Account> changedAccounts = null;
        // A null id list is treated as empty.
        var changedAccountsIds = changeInfo.AccountIds ?? [];
        var changeType = changeInfo.ChangeType;

        if (changeInfo.HasFullInfo)
        {
            changedAccounts = changeInfo.ChangedAccounts;
        }
        else if (changeInfo.HasIdsInfo && changeType != AccountChangeType.Deleted)
        {
            // The nested call below is an ids-only Deleted change, so it never reaches this reload
            // and the recursion is one level deep.
            var (loaded, goneAccountIds) = await LoadAccountsByIdsAsync(changeInfo.AccountIds, ignoreCached: true);
            changedAccounts = loaded;

            if (goneAccountIds.Any())
            {
                await ProcessAccountChangesAsync(new AccountChangeInfo(goneAccountIds, AccountChangeType.Deleted));
                changedAccountsIds = changedAccountsIds.Except(goneAccountIds).ToList();
            }
        }

        // Returns when there are neither ids nor accounts. When every load failed, ids remain; the
        // run goes on and returns later at the empty published check.
        if (!changedAccountsIds.Any() && (changedAccounts is null || !changedAccounts.Any()))
        {
            return;
        }

        if (changeType == AccountChangeType.Deleted)
        {
            // Removals start together but take the semaphore one at a time. changedAccounts is
            // null here for an ids-only deletion.
            await Task.WhenAll(changedAccountsIds.Select(RemoveAccountFromCacheAsync));
            AccountsChanged?.Invoke(this, new AccountsChangedEventArgs(changeType, changedAccounts, changedAccountsIds));
            return;
        }

        var accounts = changedAccounts ?? [];
        // WhenAll returns results in input order, so the Zip below pairs each account with its own
        // result.
        var published = changeType == AccountChangeType.TreeChanged
            ? await Task.WhenAll(accounts.Select(OnAccountTreeChangedAsync))
            : await Task.WhenAll(accounts.Select(UpdateAccountInCacheAsync));

        var publishedAccounts = accounts
            .Zip(published, (account, wasPublished) => (account, wasPublished))
            .Where(x => x.wasPublished)
            .Select(x => x.account)
            .ToList();

        // No event is raised when every store was refused or failed.
        if (publishedAccounts.Count == 0)
        {
            return;
        }

        var publishedAccountIds = publishedAccounts.Select(x => x.Id).ToList();
        AccountsChanged?.Invoke(this, new AccountsChangedEventArgs(changeType, publishedAccounts, publishedAccountIds));
    }

    /// <summary>
    /// Loads one id at a time. An id whose request throws is skipped, so it is neither loaded nor
    /// gone and is not deleted. A null answer counts as gone only when ignoreCached is true.
    /// </summary>
    private async Task<(List<Account> Loaded, List<long> Gone)> LoadAccountsByIdsAsync(List<long> ids, bool ignoreCached)
    {
        var loaded = new List<Account>();
        var gone = new List<long>();

        foreach (var id in ids ?? [])
        {
            Account account;
            try
            {
                account = await _accountClient.GetAccount(new GetSingleAccountArgs(id, ignoreCached));
            }
            catch (Exception ex)
            {
                _logger.LogGenericException(ex, "Failed to load account by Id.", id);
                continue;
            }

            if (account is not null)
            {
                loaded.Add(account);
            }
            else if (ignoreCached)
            {
                gone.Add(id);
            }
        }

        return (loaded, gone);
    }

    /// <summary>
    /// Matches the channel name as a substring of the identifier.
    /// </summary>
    private void OnMessageReceived(object sender, MessageReceivedEventArgs receivedEventArgs)
    {
        // Check incoming channel is Account channel
        if (!receivedEventArgs.Identifier.Contains(ClientsChannelName))
        {
            _logger.Warn("Message with unrecognized identifier", receivedEventArgs.Identifier,
                receivedEventArgs.MessageType);
            return;
        }

        _logger.Debug("Message received", receivedEventArgs.MessageType, receivedEventArgs.AccountId);

        HandleAccountChangedEvent(receivedEventArgs);
    }

    /// <summary>
    /// async void, so the event raiser does not wait, and several pushes can be processed at once.
    /// Failures are logged here because nothing else would observe them. Unknown message types are
    /// ignored.
    /// </summary>
    private async void HandleAccountChangedEvent(MessageReceivedEventArgs e)
    {
        List<long> ids = [e.AccountId];

        var changeType = e.MessageType switch
        {
            "clientCreated" => AccountChangeType.Created,
            "clientUpdated" => AccountChangeType.Updated,
            "clientDestroyed" => AccountChangeType.Deleted,
            "clientTreeNodeChanged" => AccountChangeType.TreeChanged,
            "clientArchived" => AccountChangeType.Archived,
            "clientRestored" => AccountChangeType.Restored,
            _ => (AccountChangeType?)null
        };

        if (changeType is null)
        {
            return;
        }

        try
        {
            await ProcessAccountChangesAsync(new AccountChangeInfo(ids, changeType.Value));
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Failed to process account changes.");
        }
    }

    private async Task<IReadOnlyCollection<Account>> GetCloudAccountsAsync(DateTime? updatedFrom)
    {
        // A null updatedFrom asks with no lower bound, which GetChangesSet treats as a full
        // listing.
        var getAccountsArg = new GetAccountsArgs(updatedFrom, AccountsBatchSize, null, string.Empty, null, true);
        return await _accountClient.GetAccounts(getAccountsArg);
    }

    /// <summary>
    /// Removal uses the key-and-value overload, so it removes the entry only if it is still this
    /// same Lazy. A newer entry added after the first removal survives. Every caller that shares
    /// the task tries the removal, and only the first one finds the entry; this holds even when the
    /// task throws.
    /// </summary>
    private async Task<bool> AwaitResyncAsync(long accountId, Lazy<Task<bool>> resync)
    {
        try
        {
            return await resync.Value;
        }
        finally
        {
            _accountResyncs.TryRemove(new KeyValuePair<long, Lazy<Task<bool>>>(accountId, resync));
        }
    }

    /// <summary>
    /// Asks the server for the account itself, rather than sweeping every account the way the background poller does.
    /// <para>
    /// Concurrent callers for the same account share one request; the entry is removed once the request
    /// completes, so a later call re-reads the server and can pick up a tree change the first one missed.
    /// </para>
    /// </summary>
    /// <returns>
    /// <see langword="true"/> only when a missed tree change was found and the consumer
    /// reaction the push of it would have run was run.
    /// </returns>
    private async Task<bool> ResyncAccountAsync(long accountId)
    {
        // Checked again here because a Lazy created before disposal can start running after the
        // flag is set.
        if (_disposed)
        {
            return false;
        }

        // Only accounts already in the cache are resynced; an unknown id returns false without a
        // request.
        var cachedAccount = _accountCache.Get(accountId);
        if (cachedAccount is null)
        {
            return false;
        }

        Account cloudAccount;
        try
        {
            cloudAccount = await _accountClient.GetAccount(new GetSingleAccountArgs(accountId, true));
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Failed to load account by Id.", accountId);
            return false;
        }

        // A vanished account goes through the deletion flow, but the method still returns false
        // because no tree change was found.
        if (cloudAccount is null)
        {
            _logger.Info("Account gone from the server detected on resync.", accountId);
            await ProcessAccountChangesAsync(new AccountChangeInfo(
                [accountId],
                AccountChangeType.Deleted));

            return false;
        }

        // Equal tree markers mean nothing was missed.
        if (cachedAccount.TreeNodesUpdatedAt == cloudAccount.TreeNodesUpdatedAt)
        {
            return false;
        }

        _logger.Info("Missed tree change detected on account resync.", accountId);
        // Passed as full account info, so ProcessAccountChangesAsync stores this copy without
        // loading it again.
        await ProcessAccountChangesAsync(new AccountChangeInfo(
            [cloudAccount],
            AccountChangeType.TreeChanged));

        return true;
    }

    /// <summary>
    /// On a cache failure it returns an empty list. GetChangesSet then finds no deletions and
    /// treats every cloud account as Created.
    /// </summary>
    private List<Account> GetCachedAccounts()
    {
        try
        {
            return (_accountCache.GetAll() ?? Array.Empty<Account>()).ToList();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to get cached accounts");
            return [];
        }
    }

    /// <summary>
    /// Cache errors are logged, not thrown, so the WhenAll over removals does not fault. The
    /// semaphore is taken outside the try, so it is released only after it was acquired.
    /// </summary>
    private async Task RemoveAccountFromCacheAsync(long accountId)
    {
        _logger.Debug($"Remove account from cache. Id = {accountId}.");
        await _semaphore.WaitAsync();

        try
        {
            _accountCache.Remove(accountId);
            _directoryCache.DropAccount(accountId);
            _documentCache.DropAccount(accountId);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to remove account from cache");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// A null account returns false, which keeps it out of the published list.
    /// </summary>
    private async Task<bool> UpdateAccountInCacheAsync(Account account)
    {
        if (account == null)
        {
            _logger.Warn("Attempt to update null account from cloud", account);
            return false;
        }

        _logger.Debug($"Update account from cloud: {account}.");
        await _semaphore.WaitAsync();

        try
        {
            return PublishAccountUnlessMarkerOlder(account);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to add or update account in cache.");
            return false;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task<bool> OnAccountTreeChangedAsync(Account account)
    {
        if (account == null)
        {
            _logger.Warn("Attempt to process tree change for null account", account);
            return false;
        }

        _logger.Debug($"Update account and reset directory/document caches: {account}.");
        await _semaphore.WaitAsync();

        try
        {
            // Under the semaphore, so the drop-and-store pair cannot interleave with a concurrent change of the same account.
            _directoryCache.DropAccount(account.Id);
            _documentCache.DropAccount(account.Id);

            return PublishAccountUnlessMarkerOlder(account);
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, "Failed to process account tree changed.");
            return false;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    ///<summary>
    /// Stores a newer cloud account, if nothing newer came first.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the account was stored,
    /// <see langword="false"/> when a newer version was already in the cache and stays.
    /// </returns>
    private bool PublishAccountUnlessMarkerOlder(Account account)
    {
        // Refuses only a strictly older tree marker; an equal marker replaces the cached copy. If
        // either marker is null, the comparison is false and the account is stored. Example:
        // cached t2 and incoming t1 earlier gives false; incoming t2 is stored.
        var cachedAccount = _accountCache.Get(account.Id);
        if (cachedAccount is not null && account.TreeNodesUpdatedAt < cachedAccount.TreeNodesUpdatedAt)
        {
            return false;
        }

        _accountCache.AddOrUpdate(account);
        return true;
    }

    /// <summary>
    /// The account constructor derives the ids from the accounts. The id constructor leaves
    /// ChangedAccounts null, which sends ProcessAccountChangesAsync down its reload path.
    /// </summary>
    private class AccountChangeInfo
    {
        public AccountChangeInfo(List<Account> changedAccounts, AccountChangeType changeType)
        {
            ChangeType = changeType;
            ChangedAccounts = changedAccounts;
            // A null account list leaves AccountIds null as well.
            AccountIds = changedAccounts?.Select(x => x.Id).ToList();
        }

        public AccountChangeInfo(List<long> accountIds, AccountChangeType changeType)
        {
            ChangeType = changeType;
            AccountIds = accountIds;
        }

        public AccountChangeType ChangeType { get; }
        public List<long> AccountIds { get; }
        public List<Account> ChangedAccounts { get; }
        /// <summary>
        /// An empty list counts as no information, the same as null.
        /// </summary>
        public bool HasIdsInfo => AccountIds != null && AccountIds.Any();
        public bool HasFullInfo => ChangedAccounts != null && ChangedAccounts.Any();
        internal bool HasData => HasIdsInfo || HasFullInfo;
    }
}
