using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Account file tree addressed three ways: by path, by local Guid and by cloud id. Nodes split into
/// directories and documents.
/// </summary>
public interface IFileTree
{
    /// <summary>
    /// The return is non-nullable and gives no miss flag. Where a path may be absent, use
    /// TryGetNode instead.
    /// </summary>
    IFileNode GetNode(string path);
    IFileNode GetNode(Guid localId);
    bool TryGetNode(string path, [NotNullWhen(returnValue: true)] out IFileNode? node);
    bool TryGetNode(Guid localId, [NotNullWhen(returnValue: true)] out IFileNode? node);
    bool TryGetDirectory(Guid localId, [NotNullWhen(returnValue: true)] out DirectoryNode? directory);
    bool TryGetDocument(Guid localId, [NotNullWhen(returnValue: true)] out IDocumentNode? document);
    bool TryGetDirectory(long cloudId, [NotNullWhen(returnValue: true)] out DirectoryNode? directory);
    bool TryGetDocument(long cloudId, [NotNullWhen(returnValue: true)] out IDocumentNode? document);
    /// <summary>
    /// Returns a list because several nodes may hold one cloud id. The single-result TryGet lookups
    /// by cloud id cannot report that.
    /// </summary>
    IReadOnlyList<IFileNode> FindAllByCloudId(long cloudId);

    /// <summary>
    /// Binds or clears a node's cloud identity through the cloud-aliasing
    /// correctness point rather than as a naked cloud_id field write.
    /// Entering a binding retires every sibling that held the
    /// identity, leaving the one alive node; leaving one clears the node without
    /// creating any identity and keeps its ordinal.
    /// </summary>
    void SetCloudId(IFileNode node, long? cloudId);

    /// <summary>
    /// Re-attaches one exact cloud identity plus read baseline from
    /// <paramref name="from"/> to a completed replacement row, then clears the
    /// tombstone's identity. Server baselines move; local shadow is recomputed
    /// on save.
    /// </summary>
    void TransferCloudId(IFileNode from, IFileNode to);

    bool DirectoryExists(string path);

    bool DocumentExists(string path);

    bool TryGetDirectory(string path, [NotNullWhen(returnValue: true)] out DirectoryNode? directory);

    bool TryGetDocument(string path, [NotNullWhen(returnValue: true)] out IDocumentNode? document);

    bool Exists(string path);

    IReadOnlyList<IFileNode> GetChildren(string directoryPath);

    int GetChildCount(string directoryPath);

    /// <summary>
    /// Returns a depth-first snapshot of every descendant path under the directory at
    /// <paramref name="directoryPath"/>, in deepest-first order.
    /// </summary>
    IReadOnlyList<string> GetSubtreePaths(string directoryPath);

    IEnumerable<IFileNode> GetSubtree(string directoryPath);

    void AddOrUpdate(IFileNode file);

    /// <summary>
    /// The result tells whether the node was added. AddOrUpdate gives no such signal.
    /// </summary>
    bool TryAdd(IFileNode file);

    void PropagateChangesUp(string path);

    void RemoveDocument(string path, TrashReason reason);

    void RemoveDirectory(string path, TrashReason reason);

    void Rename(string oldPath, string newPath);

    /// <summary>
    /// Bool-returning form of Rename, for callers that expect the rename may not take place.
    /// </summary>
    bool TryRename(string oldPath, string newPath);

    /// <summary>
    /// Persists a single node in isolation: one transaction, inheritance recomputation scoped to the
    /// node's existing ancestry, and vanish-detection semantics that keep the node alive rather than
    /// reconciling a whole directory. Used for single-node cloud mutations (sync-down adds and
    /// renames, and a directory-create round-trip that must survive refresh).
    /// </summary>
    void PersistNode(IFileNode node);

    /// <summary>
    /// Same as <see cref="PersistNode"/>, for a batch of nodes in one transaction — the
    /// single-node variant for one remote change set that may carry several server
    /// documents.
    /// </summary>
    void PersistNodes(IReadOnlyList<IFileNode> nodes);

    /// <summary>
    /// Whole-tree save, unlike PersistNode and PersistNodes, which are scoped to the nodes passed
    /// in.
    /// </summary>
    void Save();

    /// <summary>
    /// Resolves once the current radix tree writer has no queued work and has
    /// completed its current drain, including a trailing persist. Test and
    /// deterministic-drain API; does not create a persist barrier.
    /// </summary>
    Task WhenIdleAsync();

    bool TryGetDirectory(
        Predicate<DirectoryNode> predicate,
        [NotNullWhen(returnValue: true)] out DirectoryNode? directory);

    bool TryGetDocument(
        Predicate<DocumentNode> predicate,
        [NotNullWhen(returnValue: true)] out DocumentNode? document);
    bool Exists(Guid localId);
    /// <summary>
    /// FindDirectory, TraverseUp and GetNode(predicate) return non-nullable values. Use the Try
    /// forms when a miss must be handled.
    /// </summary>
    DirectoryNode FindDirectory(Func<DirectoryNode, bool> predicate);
    IReadOnlyCollection<IFileNode> FindAll(Predicate<IFileNode> predicate);
    IReadOnlyCollection<DirectoryNode> FindAllDirectories(Predicate<DirectoryNode> predicate);
    DirectoryNode TraverseUp(string path, Func<DirectoryNode, bool> predicate);
    bool TryGetDirectory(
        DirectoryNode parent,
        string name,
        [NotNullWhen(returnValue: true)] out DirectoryNode? directoryNode);
    bool TryGetDocument(
        DirectoryNode parent,
        string name,
        [NotNullWhen(returnValue: true)] out IDocumentNode? documentNode);
    IFileNode GetNode(Predicate<IFileNode> predicate);
}
