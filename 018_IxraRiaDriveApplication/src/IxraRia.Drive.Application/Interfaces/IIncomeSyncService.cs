using IxraRia.Common.Observable;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Pulls remote state into the local file tree: enumerates directory contents on demand,
/// materializes file content from the cloud (an absent-base document's bytes are
/// attached eagerly as durable cache content; bounded ranged pulls are reserved for
/// document-opening, which rides <see cref="ISyncWorker.IsSyncing"/> and waits for this sync),
/// and reconciles it against the local model. Observable as an
/// <see cref="ISyncWorker"/> — the synchronization indicator binds to it alongside
/// <see cref="IOutcomeSyncService"/>.
/// </summary>
public interface IIncomeSyncService : ISyncWorker, IStateObservable<ISyncWorker>, ISyncPausable
{
    /// <summary>
    /// Carries only the directory. Subscribers that need the identified differences use
    /// DirectoryContentsChanged.
    /// </summary>
    event EventHandler<DirectoryNode>? DirectoryChildrenSynced;

    /// <summary>
    /// Raised once a directory's synced children have been reconciled into the file
    /// tree and persisted, so a listing consumer may emit same-path mutations. The
    /// identified differences travel with the signal so the
    /// drive listing can refresh its visible identity view in place instead of
    /// pulse-tearing the whole directory.
    /// </summary>
    event EventHandler<DirectoryContentsChangedEventArgs>? DirectoryContentsChanged;

    /// <summary>
    /// Paused is a possible answer here because this service is also ISyncPausable.
    /// </summary>
    SyncServiceStatus GetSyncStatus();

    /// <summary>
    /// Reconciles a directory's children with the cloud. Runs whenever the
    /// directory is expanded in the explorer — including when an ancestor
    /// appears under a watchdog expand-all (see ITreeState.ExpandAll)
    /// — and from SyncParents when a path lookup misses the
    /// local model.
    /// </summary>
    Task SyncChildren(DirectoryNode directory);

    /// <summary>
    /// Refreshes a document's content and metadata from the cloud into the
    /// local store, returning the outcome: intended Offline/Suspended answers
    /// recover through the tick restart worklist, while transient Error is
    /// retried by its immediate caller; see
    /// <see cref="SyncContentResult"/>.
    /// </summary>
    Task<SyncContentResult> SyncContent(IDocumentNode document);

    /// <summary>
    /// Returns void, unlike IOutcomeSyncService.Run, which returns a Task. A caller therefore
    /// cannot await this start or observe its failure through a task.
    /// </summary>
    void Run();

    /// <summary>
    /// Ensures a path's ancestors are known locally — required to open a
    /// document before its containing folder was ever synced.
    /// Throws when an ancestor directory is unknown at its recorded path
    /// and could not be found by its server identity — a directory that
    /// was emptied and deleted when this client was offline. The caller
    /// owns the recovery decision.
    /// </summary>
    /// <exception cref="DirectoryAncestorMissingException" />
    Task SyncParents(string path);

    /// <summary>
    /// Ensures the ancestor chain from the directory identified by
    /// <paramref name="cloudId"/> down to the account root is present in the
    /// local model. Resolves the directory by value (checking every alias
    /// sibling) before exhausting the ancestor walk — the exhaustive,
    /// value-keyed counterpart of <see cref="SyncParents(string)"/> for the
    /// background worker, the ancestor-known gate, and conflict surfacing.
    /// Returns without throwing when the identity is gone on
    /// the server or locally — a normal stale-reference outcome distinct
    /// from the genuine-fault shape <see cref="SyncParents(string)"/> raises.
    /// </summary>
    Task SyncDirectoryPath(long accountId, long cloudId);

    /// <summary>
    /// Repairs <paramref name="cloudId"/> under its recorded cloud parent, or
    /// at the account root when that provenance is unavailable. A verified
    /// parent-scoped miss continues to the exact account-wide gate; a
    /// [typed] identity recovery failure is fatal and preserves every local
    /// rescue layer. Strict silent repair admits an unambiguous recoverable
    /// row when the only uncertain white hop is the immediate parent; every
    /// other verification failure uses the standard selective preview. In
    /// both outcomes, the observer may still leave a shared / not-yet-visible
    /// cloud row; only a verified blocking ancestor may remove it.
    /// </summary>
    Task SyncMissingDirectoryPathAsync(
        long accountId,
        long directoryId,
        long cloudId,
        bool isDirectory);
}
