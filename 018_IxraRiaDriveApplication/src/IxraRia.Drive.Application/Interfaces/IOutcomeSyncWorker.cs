/*
 * Queue-driven worker for pending local changes. Changes are enqueued and processed between
 * StartProcessing and StopProcessing, and can be paused or resumed asynchronously.
 */
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.Interfaces;

public interface IOutcomeSyncWorker
{
    event EventHandler IsSyncingChanged;
    /// <summary>
    /// Raised once for each local change that finishes syncing.
    /// </summary>
    event EventHandler<LocalChangeSyncCompletedEventArgs>? LocalChangeSyncCompleted;
    
    bool IsSyncing { get; }
    int QueuedChangesCount { get; }

    void Enqueue(LocalChange localChange);
    void StartProcessing();
    void StopProcessing();
    Task PauseAsync(CancellationToken cancellationToken = default);
    Task ResumeAsync(CancellationToken cancellationToken = default);
}
