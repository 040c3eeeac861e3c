using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Storage abstraction for pending local changes.
/// Implementations control where and how changes are persisted.
/// </summary>
public interface ILocalChangeRepository
{
    /// <summary>
    /// Retrieves all pending local changes from the current account storage.
    /// Does not validate whether parent nodes exist or are synced.
    /// </summary>
    IReadOnlyList<LocalChange> GetAll();
    /// <summary>
    /// Sequence numbers come from the repository itself, so callers draw them here rather than
    /// computing their own.
    /// </summary>
    long NextSequence();
    /// <summary>
    /// Try to retrieve not completed changes from the current account storage.
    /// Does not validate whether parent nodes exist or are synced.
    /// </summary>
    bool TryGetById(Guid changeId, [MaybeNullWhen(returnValue: false)] out LocalChange localChange);
    /// <summary>
    /// Nothing in the signature reports a duplicate change id. TryGetById is the read side keyed by
    /// the same Guid.
    /// </summary>
    void Add(LocalChange localChange);
    /// <summary>
    /// Takes only the id. A caller that needs the removed change must read it first through
    /// TryGetById.
    /// </summary>
    void Remove(Guid changeId);

    /// <summary>
    /// Returns all local changes affecting the node with the given cloud id for the given node kind.
    /// Identity is kind-scoped: a document and a directory may share a numeric
    /// cloud id once entity identities would share one key space, but an intent against one must never
    /// gate or serve the other.
    /// </summary>
    IReadOnlySet<LocalChange> GetChanges(long cloudId, bool isDirectory);

    /// <summary>
    /// Whether a change whose deletion has not been published yet targets this node — the same pending
    /// decision the outcome conflict rule already makes before discarding that incoming refresh
    /// from registered remote changes (LCA-1.4).
    /// </summary>
    bool HasPendingDeletion(Guid localId, DateTime committedAtOrAfter);

    /// <summary>
    /// Whether an undelivered deletion intent names a node whose identifying
    /// parent path is this path or lies beneath it. Every enqueue-time parent
    /// validation uses this store-backed decision rather than physical rows.
    /// </summary>
    bool HasPendingDeletionUnder(string parentNodePath);

    /// <summary>
    /// Whether any unpublished deletion intent exists. This is an O(log n)
    /// selected-account predicate used by the physical root-clear guard.
    /// </summary>
    bool HasAnyPendingDeletion();
}
