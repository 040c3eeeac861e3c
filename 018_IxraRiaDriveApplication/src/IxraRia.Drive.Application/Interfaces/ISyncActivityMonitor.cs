using IxraRia.Common.Observable;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Aggregates the current state of all synchronization workers into a
/// single observable status. Consumers — primarily the UI sync indicator —
/// subscribe once and receive updates whenever any worker changes its
/// IsSyncing value or fires an internal event that should refresh the
/// aggregated status (for example OutcomeSyncService.NodeSyncCompleted,
/// which is the signal that a remote sync cycle has finished).
///
/// The Observable contract on IsSyncing is a compile-time guarantee that
/// change notifications are dispatched on the UI thread — critical because
/// subscribers bind these values to Avalonia properties and raising
/// PropertyChanged from the wrong thread triggers an InvalidOperationException.
///
/// Last-write-wins semantics for workers writing from the UI thread vs
/// background threads are inherited unchanged from the underlying
/// OutcomeSyncService and IncomeSyncService.
/// </summary>
public interface ISyncActivityMonitor : IStateObservable<ISyncActivityMonitor>
{
    /// <summary>
    /// Aggregated over all workers. Per the summary, its change notifications arrive on the UI
    /// thread.
    /// </summary>
    bool IsSyncing { get; }
    /// <summary>
    /// Null when no sync time is available. DateTimeOffset keeps the offset with the instant.
    /// </summary>
    DateTimeOffset? LastSyncedAt { get; }
}
