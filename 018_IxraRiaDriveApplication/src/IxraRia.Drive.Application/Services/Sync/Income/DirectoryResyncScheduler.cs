/*
 * Schedules background re-listing of directories' children through IIncomeSyncService. Schedule
 * records each enumeration and queues the directory in the enumerated lane unless it was refreshed
 * within MinimumRefreshInterval. A one-shot timer runs periodic healing passes. Each pass queues,
 * in the healing lane, directories enumerated within HealingWindow whose stored tree timestamp
 * differs from their account's watermark in a way attribution cannot explain. A single pump task
 * drains the queue, gated by suspension, rate-limit backoff and the per-minute budget.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Income;

public sealed class DirectoryResyncScheduler : IDirectoryResyncScheduler, IDisposable
{
    private readonly IIncomeSyncService _incomeSync;
    private readonly IFileTree _fileTree;
    private readonly IAccountsService _accountsService;
    private readonly SyncSuspensionState _suspension;
    private readonly IAccountTreeAttribution _attribution;
    private readonly DirectoryResyncSettings _settings;
    private readonly TimeProvider _timeProvider;
    private readonly IRateLimitBackoff _rateLimitBackoff;
    private readonly DirectoryRefreshQueue _queue;
    private readonly RefreshBudget _budget;
    /// <summary>
    /// Set by the pump just before each sync. Read by IsWithinRefreshInterval.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, long> _lastRefreshAtTimestamp = new();
    // Directories we have actually enumerated, with the moment we did. This
    // gates the healing pass.
    private readonly ConcurrentDictionary<Guid, long> _lastEnumeratedAtTimestamp = new();
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _lifecycleLock = new();
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _pumpTask;
    private ITimer? _healingTimer;
    private bool _disposed;
    // Healing refreshes dropped by the pump because their directory's window
    // closed while they waited in the queue. The pass reports how many.
    private int _healingRefreshesDroppedSinceLastPass;

    public DirectoryResyncScheduler(IIncomeSyncService incomeSync,
        IFileTree fileTree,
        IAccountsService accountsService,
        SyncSuspensionState suspension,
        IAccountTreeAttribution attribution,
        DirectoryResyncSettings settings,
        TimeProvider timeProvider,
        IRateLimitBackoff rateLimitBackoff)
    {
        _incomeSync = incomeSync;
        _fileTree = fileTree;
        _accountsService = accountsService;
        _suspension = suspension;
        _attribution = attribution;
        _settings = settings;
        _timeProvider = timeProvider;
        _rateLimitBackoff = rateLimitBackoff;
        // The duplicate window equals the refresh interval, so repeated enumerated requests within
        // it collapse into one.
        _queue = new DirectoryRefreshQueue(
            timeProvider: timeProvider,
            duplicateWindow: settings.MinimumRefreshInterval);
        _budget = new RefreshBudget(settings.BackgroundRefreshesPerMinute, timeProvider);
    }

    public void Schedule(DirectoryNode directory)
    {
        if (_disposed) return;

        // The directory is marked even when it is not queued, so every enumeration restarts its
        // healing window.
        MarkEnumerated(directory);
        // Example: refreshed 3 s ago with a 5 s interval, so nothing is queued; at 6 s it would
        // be.
        if (IsWithinRefreshInterval(directory.LocalId)) return;

        _queue.TryEnqueue(directory, RefreshLane.Enumerated);
    }

    public void MarkEnumerated(DirectoryNode directory)
    {
        if (_disposed) return;

        _lastEnumeratedAtTimestamp[directory.LocalId] = _timeProvider.GetTimestamp();
    }

    public void Start()
    {
        lock (_lifecycleLock)
        {
            // A second Start is a no-op. Stop clears _pumpTask, so Start can run again afterwards.
            if (_disposed || _pumpTask is not null) return;

            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;

            // Each start captures its own token. Passing CancellationToken.None to Task.Run keeps
            // the pump from being skipped before it begins.
            _pumpTask = Task.Run(() => PumpAsync(cancellationToken), CancellationToken.None);
            // The timer fires once (infinite period) and is re-armed only after a pass finishes,
            // so passes never overlap.
            _healingTimer = _timeProvider.CreateTimer(
                _ => RunHealingPassAndReschedule(cancellationToken),
                null,
                _settings.HealingPassPeriod,
                Timeout.InfiniteTimeSpan);

            _logger.Info("Directory resync scheduler started",
                _settings.MinimumRefreshInterval, _settings.HealingPassPeriod,
                _settings.HealingWindow, _settings.BackgroundRefreshesPerMinute);
        }
    }

    public void Stop()
    {
        lock (_lifecycleLock)
        {
            _healingTimer?.Dispose();
            _healingTimer = null;

            // Cancelling ends a waiting pump and an in-flight healing pass. The pump task is not
            // awaited here.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _pumpTask = null;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        Stop();
        _queue.Dispose();
    }

    private bool IsWithinRefreshInterval(Guid localId)
    {
        return _lastRefreshAtTimestamp.TryGetValue(localId, out var refreshedAt)
               && _timeProvider.GetElapsedTime(refreshedAt) < _settings.MinimumRefreshInterval;
    }

    /// <summary>
    /// The window bound is inclusive, unlike the strict refresh-interval check.
    /// </summary>
    private bool WasEnumeratedWithinTheWindow(Guid localId, out long enumeratedAtTimestamp)
    {
        return _lastEnumeratedAtTimestamp.TryGetValue(localId, out enumeratedAtTimestamp)
               && _timeProvider.GetElapsedTime(enumeratedAtTimestamp) <= _settings.HealingWindow;
    }

    private async Task PumpAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _queue.WaitAsync(cancellationToken);
                // The second check ends the loop when a permit arrives together with cancellation.
                cancellationToken.ThrowIfCancellationRequested();

                // False when the permit belonged to a stale entry.
                if (!_queue.TryDequeue(out var directory, out var lane)) continue;
                // While sync is suspended, a dequeued directory is dropped, not re-queued.
                if (_suspension.IsSuspended) continue;

                // Healing entries are re-checked because the window may have closed while they
                // waited.
                if (lane == RefreshLane.Healing
                    && !WasEnumeratedWithinTheWindow(directory.LocalId, out _))
                {
                    Interlocked.Increment(ref _healingRefreshesDroppedSinceLastPass);
                    continue;
                }

                await WaitUntilAllowedAsync(cancellationToken);

                // Stamped after the wait, so the recorded time is when the sync starts.
                _lastRefreshAtTimestamp[directory.LocalId] = _timeProvider.GetTimestamp();
                await _incomeSync.SyncChildren(directory);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Trace("Directory resync pump stopped");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Directory resync pump failed");
        }
    }

    /// <summary>
    /// Waits out any backoff pause, then takes a budget slot. After every delay it loops back, so a
    /// pause that starts during a budget wait is still honoured.
    /// </summary>
    private async Task WaitUntilAllowedAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var pause = _rateLimitBackoff.RemainingPause;
            if (pause > TimeSpan.Zero)
            {
                await Task.Delay(pause, _timeProvider, cancellationToken);
                continue;
            }

            var untilNextSlot = _budget.TakeOrWait();
            if (untilNextSlot <= TimeSpan.Zero) return;

            await Task.Delay(untilNextSlot, _timeProvider, cancellationToken);
        }
    }

    /// <summary>
    /// async void because it is a timer callback. Both try blocks catch everything, so no exception
    /// leaves the callback. It re-arms only when the pass was not cancelled and the scheduler is
    /// neither disposed nor stopped.
    /// </summary>
    private async void RunHealingPassAndReschedule(CancellationToken cancellationToken)
    {
        var cancelled = false;
        try
        {
            await RunHealingPassAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        catch (Exception ex)
        {
            ex.LogGenericException(_logger, "Directory resync healing pass failed");
        }

        try
        {
            if (cancelled) return;

            lock (_lifecycleLock)
            {
                if (_disposed || cancellationToken.IsCancellationRequested) return;

                _healingTimer?.Change(_settings.HealingPassPeriod, Timeout.InfiniteTimeSpan);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to re-arm the directory resync healing pass");
        }
    }

    private async Task RunHealingPassAsync(CancellationToken cancellationToken)
    {
        if (_suspension.IsSuspended) return;

        if (_rateLimitBackoff.RemainingPause > TimeSpan.Zero)
        {
            _logger.Trace("Healing pass skipped: the server is refusing this address");
            return;
        }

        // Pruning first keeps deleted directories and expired windows out of the pass.
        Forget();

        // Only directories with an account, a cloud id and a stored tree timestamp can be compared
        // with a watermark.
        var listed = _fileTree.FindAllDirectories(directory =>
            directory.AccountId != 0
            && directory.CloudId.HasValue
            && directory.CloudTreeUpdatedAt != default);

        // Caches one account lookup per account for this pass.
        var watermarks = new Dictionary<long, DateTime>();
        // (directory, enumerated-at-timestamp); the timestamp is only the
        // ordering key below, the window was already applied when building this.
        var due = new List<(DirectoryNode Directory, long Enumerated)>();
        var outsideTheWindow = 0;

        foreach (var directory in listed)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (directory.CloudId is not { } directoryCloudId) continue;
            if (!WasEnumeratedWithinTheWindow(directory.LocalId, out var enumeratedAt))
            {
                outsideTheWindow++;
                continue;
            }

            if (!watermarks.TryGetValue(directory.AccountId, out var watermark))
            {
                var account = await _accountsService.GetAccount(directory.AccountId);
                // A missing account is not cached, so it is looked up again for each of its
                // directories.
                if (account is null) continue;

                watermark = account.TreeNodesUpdatedAt;
                watermarks[directory.AccountId] = watermark;
            }

            // Equal timestamps mean the directory is current.
            if (directory.CloudTreeUpdatedAt == watermark) continue;

            // The account moved, but attribution shows that only other directories caused the
            // move.
            if (_attribution.IsExplainedWithout(directory.AccountId, directoryCloudId,
                    directory.CloudTreeUpdatedAt, watermark))
            {
                continue;
            }

            due.Add((directory, enumeratedAt));
        }

        // Most recently enumerated first.
        due.Sort((a, b) => b.Enumerated.CompareTo(a.Enumerated));

        var queued = 0;
        foreach (var (directory, _) in due)
        {
            // Recently refreshed directories are skipped. TryEnqueue refuses ones already queued,
            // and those are not counted.
            if (IsWithinRefreshInterval(directory.LocalId)) continue;
            if (_queue.TryEnqueue(directory, RefreshLane.Healing)) queued++;
        }

        if (due.Count > 0)
        {
            _logger.Debug("Healing pass found directories behind their account",
                due.Count, queued, outsideTheWindow);
        }

        var droppedWhileQueued = Interlocked.Exchange(ref _healingRefreshesDroppedSinceLastPass, 0);
        if (droppedWhileQueued > 0)
        {
            _logger.Debug("Healing refreshes dropped: their window closed while they waited in the queue",
                droppedWhileQueued);
        }
    }

    /// <summary>
    /// Prunes refresh stamps of directories gone from the tree, enumeration stamps that are past
    /// the window or gone, and the queue's own duplicate stamps.
    /// </summary>
    private void Forget()
    {
        foreach (var localId in _lastRefreshAtTimestamp.Keys)
        {
            // ConcurrentDictionary allows removal while its keys are being enumerated.
            if (!_fileTree.Exists(localId)) _lastRefreshAtTimestamp.TryRemove(localId, out _);
        }

        foreach (var (localId, enumeratedAt) in _lastEnumeratedAtTimestamp)
        {
            if (_timeProvider.GetElapsedTime(enumeratedAt) > _settings.HealingWindow || !_fileTree.Exists(localId))
                _lastEnumeratedAtTimestamp.TryRemove(localId, out _);
        }

        _queue.Forget(_fileTree.Exists);
    }
}
