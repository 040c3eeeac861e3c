namespace IxraRia.Drive.Application.Services.Sync;

using System.Linq;
using IxraRia.Common.Observable;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

/// <summary>
/// <see cref="ISyncActivityMonitor"/> implementation that keeps track of whether Drive is syncing changes with LanneTec.
/// </summary>
public sealed class SyncActivityMonitor : ISyncActivityMonitor
{
    private readonly IIncomeSyncService _incomeSyncService;
    private readonly IOutcomeSyncService _outcomeSyncService;
    private readonly TimeProvider _timeProvider;
    private readonly object _stateLock = new();
    private DateTimeOffset? _lastSyncedAt;

    /// <summary>Constructor.</summary>
    /// <param name="fileTree"></param>
    /// <param name="incomeSyncService"></param>
    /// <param name="outcomeSyncService"></param>
    /// <param name="timeProvider"></param>
    public SyncActivityMonitor(IFileTree fileTree, IIncomeSyncService incomeSyncService, IOutcomeSyncService outcomeSyncService, TimeProvider timeProvider)
    {
        _incomeSyncService = incomeSyncService;
        _outcomeSyncService = outcomeSyncService;
        _timeProvider = timeProvider;

        // Handlers are subscribed before the file tree scan, so a sync that ends during the scan
        // is recorded. The ??= below then keeps that time.
        _incomeSyncService.StateChanged += OnSyncWorkerStateChanged;
        _outcomeSyncService.StateChanged += OnSyncWorkerStateChanged;

        var lastCompletedListingTime = FindLastCompletedListingTime(fileTree);

        // A worker event may run on another thread while the constructor is still running.
        lock (_stateLock)
        {
            // A sync that already finished meanwhile takes precedence over the persisted listing times.
            _lastSyncedAt ??= lastCompletedListingTime;
        }
    }

    /// <inheritdoc />
    public event Action<ISyncActivityMonitor>? StateChanged;

    /// <inheritdoc />
    public bool IsSyncing => _incomeSyncService.IsSyncing || _outcomeSyncService.IsSyncing;

    /// <inheritdoc />
    public DateTimeOffset? LastSyncedAt { get { lock (_stateLock) return _lastSyncedAt; } }

    /// <inheritdoc />
    public void Dispose()
    {
        _incomeSyncService.StateChanged -= OnSyncWorkerStateChanged;
        _outcomeSyncService.StateChanged -= OnSyncWorkerStateChanged;
    }

    /// <summary>
    /// Restores the <see cref="LastSyncedAt"/> approximation on startup from the persisted directory listing timestamps.
    /// </summary>
    private static DateTimeOffset? FindLastCompletedListingTime(IFileTree fileTree)
    {
        // Directories never listed are filtered out. DefaultIfEmpty makes Max return default
        // rather than throw when none remain, and default maps to null below.
        var lastCompletedListingTime = fileTree.FindAllDirectories(directory => directory.LastSyncTime != default)
            .Select(directory => directory.LastSyncTime)
            .DefaultIfEmpty()
            .Max();

        // The DateTimeOffset constructor takes the offset from the DateTime's Kind. An unspecified
        // Kind is treated as local.
        return lastCompletedListingTime == default ? null : new DateTimeOffset(lastCompletedListingTime);
    }

    private void OnSyncWorkerStateChanged(ISyncWorker syncWorker)
    {
        lock (_stateLock)
        {
            // The time is recorded only when both workers are idle, so it marks the end of a sync,
            // not its start.
            if (!IsSyncing)
            {
                _lastSyncedAt = _timeProvider.GetUtcNow();
            }
        }

        // Raised outside the lock, so a handler reading LastSyncedAt does not run while the lock
        // is held.
        StateChanged?.Invoke(this);
    }
}
