/*
 * Counts active sync jobs for derived workers and exposes a task that completes when the count
 * returns to zero. AcquireSyncJob hands out a handle that increments the count on creation and
 * decrements it on Dispose. The first job swaps in a fresh pending task and the last finish
 * completes it, each raising StateChanged.
 */
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Income;

public abstract class SyncWorkerBase : ISyncWorker
{
    private readonly object _syncLock = new();
    private int _syncJobCount;
    private TaskCompletionSource<bool> _idleTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The idle task starts completed, so waiting before any job starts returns at once.
    /// </summary>
    protected SyncWorkerBase()
    {
        // No sync operations started
        _idleTcs.TrySetResult(true);
    }

    public bool IsSyncing => _syncJobCount > 0;

    public virtual event Action<ISyncWorker>? StateChanged;

    protected IDisposable AcquireSyncJob()
    {
        return new SyncJobResource(this);
    }

    protected Task WaitForSyncOperationsToCompleteAsync(CancellationToken cancellationToken = default)
    {
        Task idleTask;
        // The task is read under the lock because the first job replaces it.
        lock (_syncLock)
            idleTask = _idleTcs.Task;

        return idleTask.WaitAsync(cancellationToken);
    }

    private void SyncJobStarted()
    {
        lock (_syncLock)
        {
            if (Interlocked.Increment(ref _syncJobCount) != 1)
                return;

            // Only the first concurrent job creates a new pending task; later jobs share it.
            _idleTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Raised after the lock is released, so handlers do not run while the lock is held.
        StateChanged?.Invoke(this);
    }

    private void SyncJobFinished()
    {
        lock (_syncLock)
        {
            if (Interlocked.Decrement(ref _syncJobCount) != 0)
                return;

            _idleTcs.TrySetResult(true);
        }

        StateChanged?.Invoke(this);
    }

    private sealed class SyncJobResource : IDisposable
    {
        private readonly SyncWorkerBase _syncWorkerBase;

        public SyncJobResource(SyncWorkerBase syncWorkerBase)
        {
            _syncWorkerBase = syncWorkerBase;
            _syncWorkerBase.SyncJobStarted();
        }

        public void Dispose() => _syncWorkerBase.SyncJobFinished();
    }
}
