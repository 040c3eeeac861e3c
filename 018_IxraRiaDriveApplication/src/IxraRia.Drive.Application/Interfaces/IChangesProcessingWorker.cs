using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Pushes the changes handed to it, in the order the change coordinator allows, and answers each one.
/// </summary>
public interface IChangesProcessingWorker
{
    event EventHandler<ChangeSyncedEventArgs>? Synced;
    event EventHandler<ChangeErrorEventArgs>? Error;

    void EnqueueChanges(IReadOnlyCollection<LocalChange> changes);

    Task WaitForSyncOperationsToCompleteAsync(CancellationToken cancellationToken = default);
}
