using IxraRia.Common.Observable;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Outcome;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Pushes local mutations to the cloud: owns the local change queue,
/// drains it in dependency order — parents before children, per
/// parent-then-item push steps, with inline-then-retry strategy for
/// cross-parent move payloads against the cloud's synchronous move-body
/// limit — and records outcomes. Observable as an
/// <see cref="ISyncWorker"/> — the synchronization indicator binds to it
/// alongside <see cref="IIncomeSyncService"/>.
/// </summary>
public interface IOutcomeSyncService : ISyncWorker, IStateObservable<ISyncWorker>, ISyncPausable
{
    event EventHandler<NodeSyncEventArgs>? NodeSyncStarting;
    event EventHandler<NodeSyncEventArgs>? NodeSyncCompleted;
    SyncServiceStatus GetSyncStatus();
    /// <summary>
    /// The Guid is nullable. A null result gives no change id, so callers must not assume a change
    /// was queued.
    /// </summary>
    Guid? SendToSync(IFileNode node, ChangeTypes changeType);
    bool HasUnpublishedContentChange(IDocumentNode document);
    Task Run();
}
