using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Common;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Threading;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem.FileTree.Journal;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using ReaderWriterLock = IxraRia.Common.Threading.ReaderWriterLock;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Represents the file tree structure.
/// In-memory index with debounced + coalesced disk snapshots.
/// - AddOrUpdate/Remove/Rename update memory immediately and enqueue a save.
/// - The debounced save writes the latest in-memory snapshot to disk.
/// </summary>
// Thread Safety:
// - _pendingSaveTcs is accessed with locking
// - ReaderWriterLock prevents races in mutating methods
// - one instance should be used across all threads
public class FileTree : IFileTree, IDisposable
{
    // Delay before the debounced save writes the file tree snapshot.
    internal static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(2);

    private readonly IFileTreeStorage _fileTreeStorage;
    private readonly IFileTreeJournal _journal;

    private readonly ReaderWriterLock _locker = new();
    private readonly object _flushLock = new();
    private readonly Debouncer _debouncer;
    private readonly ILogger _logger;
    private readonly ILogger _debugLogger;
    private readonly CloudIdIndex _cloudIdIndex = new();

    // Change-journal save: AddOrUpdate/Remove/Rename journal the change synchronously under _locker
    // and schedule a debounced snapshot. _saveGate keeps snapshot writes ordered. _pendingSaveTcs is
    // the request the next snapshot completes; _writingSaveTcs is the one being written.
    private readonly object _saveGate = new();
    private TaskCompletionSource<bool>? _pendingSaveTcs;
    private TaskCompletionSource<bool>? _writingSaveTcs;
    /// <summary>
    /// volatile because it is read without a lock in ThrowIfDisposed and in the exception filter in
    /// Save.
    /// </summary>
    private volatile bool _disposeRequested;

    // Primary in-memory index: absolute path -> node
    private Dictionary<string, IFileNode> _nodesByPath = new(StringComparer.OrdinalIgnoreCase);

    // Secondary index: stable local ID -> node
    private Dictionary<Guid, IFileNode> _nodesById = new();

    // Children index: parent directory path -> (child full path -> node)
    private Dictionary<string, Dictionary<string, IFileNode>> _childrenByParent = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Load runs before the constructor returns, so every index is complete before another thread
    /// can reach the instance. The TimeProvider drives only the save debounce.
    /// </summary>
    public FileTree(IFileTreeStorage fileTreeStorage, IFileTreeJournal journal, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(fileTreeStorage);
        ArgumentNullException.ThrowIfNull(journal);
        _fileTreeStorage = fileTreeStorage;
        _journal = journal;
        _debugLogger = LogManager.GetCustomLogger("FileTree");
        _logger = LogManager.GetLogger();
        _debouncer = new Debouncer(timeProvider);
        Load();
    }


    /// <summary>
    /// Gets a node at a specific path.
    /// Use when you know the current path. Use GetNode(Guid) for stable lookup.
    /// </summary>
    /// <param name="path">Absolute path of the file or directory.</param>
    /// <returns>Node if found, otherwise null.</returns>
    public IFileNode? GetNode(string path)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesByPath.GetValueOrDefault(path);
    }

    /// <summary>
    /// Gets a node by stable local ID.
    /// </summary>
    /// <param name="localId">Stable local identifier.</param>
    /// <returns>Node if found, otherwise null.</returns>
    public IFileNode? GetNode(Guid localId)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesById.GetValueOrDefault(localId);
    }

    /// <summary>
    /// Gets a node by predicate.
    /// </summary>
    /// <param name="predicate">Node matcher.</param>
    /// <returns>First matching node or null.</returns>
    public IFileNode? GetNode(Predicate<IFileNode> predicate)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        // Returns the first match in dictionary enumeration order, which is unspecified, so with
        // several matches any one of them can come back.
        return _nodesByPath.Values.FirstOrDefault(x => predicate(x));
    }

    /// <summary>
    /// Tries to get a node at a specific path.
    /// Use when you know the current path. Use TryGetNode(Guid) for stable lookup.
    /// </summary>
    /// <param name="path">Absolute path of the file or directory.</param>
    /// <param name="node">Resolved node when found.</param>
    /// <returns>True when found; otherwise false.</returns>
    public bool TryGetNode(string path, out IFileNode? node)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesByPath.TryGetValue(path, out node);
    }

    public bool TryGetNode(Guid localId, [NotNullWhen(true)] out IFileNode? node)
    {
        node = GetNode(localId);
        return node is not null;
    }

    public bool TryGetDirectory(Guid localId, [NotNullWhen(true)] out DirectoryNode? directory)
    {
        directory = GetNode(localId) as DirectoryNode;
        return directory is not null;
    }

    public bool TryGetDocument(Guid localId, [NotNullWhen(true)] out IDocumentNode? document)
    {
        document = GetNode(localId) as DocumentNode;
        return document is not null;
    }

    public bool TryGetDirectory(long cloudId, [NotNullWhen(true)] out DirectoryNode? directory)
    {
        // Several nodes can share one cloud id, and the first directory among them is returned.
        directory = FindAllByCloudId(cloudId).OfType<DirectoryNode>().FirstOrDefault();
        return directory is not null;
    }

    public bool TryGetDocument(long cloudId, [NotNullWhen(true)] out IDocumentNode? document)
    {
        document = FindAllByCloudId(cloudId).OfType<IDocumentNode>().FirstOrDefault();
        return document is not null;
    }

    public IReadOnlyList<IFileNode> FindAllByCloudId(long cloudId)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _cloudIdIndex.FindAll(cloudId);
    }

    public void SetCloudId(IFileNode node, long? cloudId)
    {
        // This runs before the equality check, so a node that is not a FileNode throws even when
        // its cloud id would not change.
        var fileNode = AsFileNode(node);
        // The id is read outside the lock, and an unchanged id never takes the write lock.
        if (node.CloudId == cloudId) return;

        using var _ = _locker.WriteLock();
        AssignCloudIdAndRefile(fileNode, cloudId);
    }

    public void TransferCloudId(IFileNode from, IFileNode to)
    {
        var source = AsFileNode(from);
        var target = AsFileNode(to);

        using var _ = _locker.WriteLock();
        var cloudId = source.CloudId;
        // The target is assigned first, then the source is cleared. When from and to are the same
        // node, it ends with no cloud id.
        AssignCloudIdAndRefile(target, cloudId);
        AssignCloudIdAndRefile(source, null);
    }

    public bool TryGetDirectory(DirectoryNode parent,
        string name,
        [NotNullWhen(true)] out DirectoryNode? directoryNode)
    {
        // Scans only the parent's direct children. The name match ignores case, like the path
        // indexes.
        directoryNode = GetChildren(parent.Path)
            .OfType<DirectoryNode>()
            .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        return directoryNode is not null;
    }

    public bool TryGetDocument(DirectoryNode parent,
        string name,
        [NotNullWhen(true)] out IDocumentNode? documentNode)
    {
        documentNode = GetChildren(parent.Path)
            .OfType<IDocumentNode>()
            .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        return documentNode is not null;
    }

    /// <summary>
    /// Checks whether a directory exists at a specific path.
    /// </summary>
    /// <param name="path">Absolute path of the directory.</param>
    /// <returns>True when a directory node exists; otherwise false.</returns>
    public bool DirectoryExists(string path)
    {
        using var _ = _locker.ReadLock();
        // TryGetDirectory takes the read lock again and does the disposed check.
        return TryGetDirectory(path, out var _);
    }

    /// <summary>
    /// Checks whether a document/file exists at a specific path.
    /// </summary>
    /// <param name="path">Absolute path of the file.</param>
    /// <returns>True when a file node exists; otherwise false.</returns>
    public bool DocumentExists(string path)
    {
        using var _ = _locker.ReadLock();
        return TryGetDocument(path, out var _);
    }

    /// <summary>
    /// Tries to get a directory node at a specific path.
    /// </summary>
    /// <param name="path">Absolute path of the directory.</param>
    /// <param name="directory">Resolved directory when found.</param>
    /// <returns>True when found; otherwise false.</returns>
    public bool TryGetDirectory(string path, [NotNullWhen(true)] out DirectoryNode? directory)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        if (_nodesByPath.TryGetValue(path, out var node) && node.IsDirectory)
        {
            directory = (DirectoryNode)node;
            return true;
        }

        directory = null;
        return false;
    }

    /// <summary>
    /// Tries to get a document/file node at a specific path.
    /// </summary>
    /// <param name="path">Absolute path of the file.</param>
    /// <param name="document">Resolved file node when found.</param>
    /// <returns>True when found; otherwise false.</returns>
    public bool TryGetDocument(string path, [NotNullWhen(true)] out IDocumentNode? document)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        if (_nodesByPath.TryGetValue(path, out var node) && node.IsDocument)
        {
            document = (IDocumentNode)node;
            return true;
        }

        document = null;
        return false;
    }

    /// <summary>
    /// Checks whether node exists at a specific path.
    /// </summary>
    /// <param name="path">Absolute path.</param>
    /// <returns>True when node exists; otherwise false.</returns>
    public bool Exists(string path)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesByPath.ContainsKey(path);
    }


    /// <summary>
    /// Gets direct children of a directory path.
    /// </summary>
    /// <param name="directoryPath">Parent directory path.</param>
    /// <returns>Direct child nodes.</returns>
    /// <remarks>
    /// This intentionally iterates only the indexed child list for the requested
    /// parent path instead of scanning all nodes.
    /// </remarks>
    public IReadOnlyList<IFileNode> GetChildren(string directoryPath)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();

        // Child keys are stored in AddSlash form, so the lookup key is normalised the same way
        // IndexChild files it.
        if (!_childrenByParent.TryGetValue(directoryPath.AddSlash(), out var children))
            return Array.Empty<IFileNode>();

        // Returns a copy, so callers can enumerate it after the read lock is released.
        return children.Values.ToList();
    }

    /// <summary>
    /// Gets number of direct children for a directory path without copying the child list.
    /// </summary>
    /// <param name="directoryPath">Parent directory path.</param>
    /// <returns>Number of direct child nodes.</returns>
    public int GetChildCount(string directoryPath)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _childrenByParent.TryGetValue(directoryPath.AddSlash(), out var children)
            ? children.Count
            : 0;
    }

    /// <summary>
    /// Gets all paths under a directory subtree, ordered by path depth for safer cleanup.
    /// </summary>
    /// <param name="directoryPath">Root directory path.</param>
    /// <returns>Absolute subtree paths for all descendants.</returns>
    public IReadOnlyList<string> GetSubtreePaths(string directoryPath)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        // The trailing separator keeps siblings that share a name prefix out. With '/' as
        // separator, "/a" matches "/a/b" but not "/ab/c". The directory itself is never included.
        var prefix = directoryPath + Path.DirectorySeparatorChar;
        return _nodesByPath.Values
            .Where(x => x.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Path.Count(c => c == Path.DirectorySeparatorChar))
            .Select(x => x.Path)
            .ToArray();
    }

    public IEnumerable<IFileNode> GetSubtree(string directoryPath)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        // Uses the same filter and depth order as GetSubtreePaths. RenameSubtree relies on this
        // order, so each descendant's new parent has already moved when the descendant is renamed.
        var prefix = directoryPath + Path.DirectorySeparatorChar;
        var result = _nodesByPath.Values
            .Where(x => x.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Path.Count(c => c == Path.DirectorySeparatorChar))
            .ToList();
        return result;
    }

    /// <summary>
    /// Gets a directory node by predicate.
    /// </summary>
    /// <param name="predicate">Directory matcher.</param>
    /// <param name="directory">First matching directory.</param>
    /// <returns>True when directory is found; otherwise false.</returns>
    public bool TryGetDirectory(Predicate<DirectoryNode> predicate, [NotNullWhen(true)] out DirectoryNode? directory)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        directory = _nodesByPath.Values
            .OfType<DirectoryNode>()
            .FirstOrDefault(x => predicate(x));
        return directory is not null;
    }

    /// <summary>
    /// Gets a document node by predicate.
    /// </summary>
    /// <param name="predicate">Document matcher.</param>
    /// <param name="directory">First matching document.</param>
    /// <returns>True when document is found; otherwise false.</returns>
    public bool TryGetDocument(Predicate<DocumentNode> predicate, [NotNullWhen(true)] out DocumentNode? directory)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        directory = _nodesByPath.Values
            .OfType<DocumentNode>()
            .FirstOrDefault(x => predicate(x));
        return directory is not null;
    }

    /// <summary>
    /// Upserts a node in memory and schedules an asynchronous snapshot save.
    /// </summary>
    /// <param name="file">Node to add or replace.</param>
    public void AddOrUpdate(IFileNode file)
    {
        Debug(file);
        // Validation runs before the lock, so a node that fails it leaves the indexes untouched.
        ValidateOnAdd(file);
        using var _ = _locker.WriteLock();
        ThrowIfDisposed();
        // A different node at this path loses its id entry and its cloud id entry. A node with the
        // same local id keeps the id slot, which is overwritten below.
        if (_nodesByPath.TryGetValue(file.Path, out var replaced))
        {
            if (replaced.LocalId != file.LocalId)
                _nodesById.Remove(replaced.LocalId);
            if (!ReferenceEquals(replaced, file))
                _cloudIdIndex.Remove(replaced);
        }

        _nodesByPath[file.Path] = file;
        _nodesById[file.LocalId] = file; // Secondary index updated

        IndexChild(file);
        _cloudIdIndex.Add(file);
        PropagateChangesUp(file);
        // The record is appended under the write lock, so it is in the journal before
        // WriteSnapshot can read LastAppendedSequence.
        JournalUpsert(file);
        Save();
    }

    /// <summary>
    /// Adds a node only when neither its path nor its stable local ID is already in the index.
    /// Atomic compare-and-add under the tree lock, keeping the local-ID index in step with the
    /// path index.
    /// </summary>
    /// <param name="file">Node to add.</param>
    /// <returns>True when added; otherwise false.</returns>
    public bool TryAdd(IFileNode file)
    {
        ArgumentNullException.ThrowIfNull(file);
        Debug(file);
        ValidateOnAdd(file);
        using var _ = _locker.WriteLock();
        ThrowIfDisposed();
        // Either collision refuses the add, so this method never files one local id under two
        // paths.
        if (_nodesByPath.ContainsKey(file.Path) || _nodesById.ContainsKey(file.LocalId)) return false;

        _nodesByPath[file.Path] = file;
        _nodesById[file.LocalId] = file;
        IndexChild(file);
        _cloudIdIndex.Add(file);
        PropagateChangesUp(file);
        JournalUpsert(file);
        Save();
        return true;
    }

    public void PropagateChangesUp(IFileNode fileNode)
    {
        ArgumentNullException.ThrowIfNull(fileNode);
        PropagateChangesUp(fileNode.Path);
    }

    // Recomputes the content state of the ancestor directories above 'path'. The caller already
    // holds _locker. It walks from the parent directory to root and stops at the first ancestor whose
    // stored state already matches the recomputed one: every further ancestor aggregates that unchanged
    // state, so it cannot change.
    public void PropagateChangesUp(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ThrowIfDisposed();
        var current = path;
        while (true)
        {
            // GetDirectoryName works on the string alone, so this also works for a path that has
            // just been removed or renamed away.
            var directoryPath = Path.GetDirectoryName(current);
            if (directoryPath is null) return;                          // Reached the root
            // The walk stops at the first ancestor missing from the tree, and nothing above it is
            // recomputed.
            if (!TryGetDirectory(directoryPath, out var parent)) return;

            // GetChildren takes the read lock while the caller holds the write lock. The seed is
            // Synced, and every child's flags are OR-ed into it.
            var aggregated = GetChildren(directoryPath)
                .Aggregate(ContentSyncStates.Synced, (sum, node) => sum | node.ContentState);

            if (parent.ContentState == aggregated) return;              // Settled, nothing above can change
            parent.ContentState = aggregated;
            current = parent.Path;
        }
    }

    /// <summary>
    /// Removes a document node by absolute path and schedules an asynchronous snapshot save.
    /// </summary>
    /// <param name="path">Absolute file path.</param>
    public void RemoveDocument(string path, TrashReason reason)
    {
        Debug(path);
        IFileNode? removed = null;
        using (_locker.WriteLock())
        {
            ThrowIfDisposed();
            // Removes the single node at this path, whatever its kind. Descendants are left in
            // place, unlike RemoveDirectory.
            if (!_nodesByPath.TryGetValue(path, out var node))
                return;

            _nodesByPath.Remove(path);
            _nodesById.Remove(node.LocalId);
            UnindexChild(path);
            _cloudIdIndex.Remove(node);
            removed = node;
            // The parent is recomputed after the node has left the child index, so the node's
            // state no longer counts.
            PropagateChangesUp(node);
            JournalRemoval([path]);
            Save();
        }

        // Content is moved to trash after the write lock is released, so this disk work does not
        // block readers or writers.
        CleanupRemovedNodes([removed], reason);
    }

    /// <summary>
    /// Removes directory node and all descendant nodes by absolute path.
    /// </summary>
    /// <param name="path">Absolute directory path.</param>
    public void RemoveDirectory(string path, TrashReason reason)
    {
        Debug(path);
        var removedNodes = new List<IFileNode>();
        using (_locker.WriteLock())
        {
            ThrowIfDisposed();
            if (!_nodesByPath.TryGetValue(path, out var directoryNode))
                return;

            _nodesByPath.Remove(path);
            _nodesById.Remove(directoryNode.LocalId);
            UnindexChild(path);
            _cloudIdIndex.Remove(directoryNode);
            removedNodes.Add(directoryNode);
            // The list is taken while the write lock is held, so no node can enter the subtree
            // between listing and removal.
            var descendantPaths = GetSubtreePaths(path);
            foreach (var descendantPath in descendantPaths)
            {
                // A path that is already gone is skipped rather than treated as an error.
                if (!_nodesByPath.Remove(descendantPath, out var removed))
                    continue;

                _nodesById.Remove(removed.LocalId);
                UnindexChild(descendantPath);
                _cloudIdIndex.Remove(removed);
                removedNodes.Add(removed);
            }

            // The directory's own state no longer counts toward its parent.
            PropagateChangesUp(directoryNode);
            // Every removed path, the directory first, goes into one journal record.
            JournalRemoval(removedNodes.Select(removed => removed.Path).ToList());
            Save();
        }

        // Only DocumentNode content is trashed. A failure on one node is logged, and the rest
        // still go.
        CleanupRemovedNodes(removedNodes, reason);
    }

    /// <summary>
    /// Renames a node and schedules an asynchronous snapshot save.
    /// </summary>
    /// <param name="oldPath">Existing path.</param>
    /// <param name="newPath">New path.</param>
    public void Rename(string oldPath, string newPath)
    {
        Debug((oldPath, newPath));
        using var _ = _locker.WriteLock();
        ThrowIfDisposed();
        // A missing source makes this a silent no-op.
        if (!TryGetNode(oldPath, out var node)) return;
        // With localRename, each moved node records the path it left in OldPath. TryRename clears
        // OldPath instead.
        RenameSubtree(oldPath, newPath, node!, localRename: true);
    }

    /// <summary>
    /// Renames a node only when the destination path and the local ID are both unclaimed.
    /// </summary>
    /// <param name="oldPath">Existing path.</param>
    /// <param name="newPath">New path.</param>
    /// <returns>True when renamed; otherwise false.</returns>
    public bool TryRename(string oldPath, string newPath)
    {
        Debug((oldPath, newPath));
        using var _ = _locker.WriteLock();
        ThrowIfDisposed();
        if (!TryGetNode(oldPath, out var node)) return false;
        // An occupant with the same local id is allowed. This covers the node itself, as in a
        // case-only rename from "/a/File" to "/a/file" under the case-insensitive index.
        if (_nodesByPath.TryGetValue(newPath, out var occupant) && occupant.LocalId != node!.LocalId)
            return false;

        RenameSubtree(oldPath, newPath, node!, localRename: false);
        return true;
    }

    public void PersistNode(IFileNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        using var _ = _locker.WriteLock();
        ThrowIfDisposed();

        // Only the instance the tree indexes is journaled, not a stale or removed copy. Save runs
        // either way.
        if (_nodesById.TryGetValue(node.LocalId, out var current) &&
            ReferenceEquals(current, node))
        {
            JournalUpsert(node);
        }

        Save();
    }

    public void PersistNodes(IReadOnlyList<IFileNode> nodes)
    {
        using var _ = _locker.WriteLock();
        ThrowIfDisposed();

        // The whole batch goes into one journal record. Nodes the tree no longer indexes by this
        // very instance are skipped.
        var upsertedNodes = nodes
            .Where(node => _nodesById.TryGetValue(node.LocalId, out var current) &&
                           ReferenceEquals(current, node))
            .Where(NeedsJournalUpsert)
            .ToList();
        // An empty batch writes no record, but the snapshot is still scheduled.
        if (upsertedNodes.Count > 0)
        {
            JournalChange([], upsertedNodes);
        }

        Save();
    }

    /// <summary>
    /// Debounces the snapshot save: each call resets the timer to SaveDelay, so rapid bursts
    /// collapse into one write. Each call makes sure a pending save request exists; the snapshot
    /// write completes it. Calls made after dispose has been requested are refused.
    /// </summary>
    public void Save()
    {
        try
        {
            // Create the request before the debounce call, otherwise the worker could take a fast gate-out path
            // and finish an older pending request instead of this one.
            lock (_flushLock)
            {
                // The check and the request creation share _flushLock with Dispose. A request is
                // therefore either created before dispose is flagged, and Dispose writes it, or
                // refused.
                ThrowIfDisposed();
                _pendingSaveTcs ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // Re-entered means the pending save is still running : leave it to finish and let the next save
            // flush the tree again.
            _debouncer.Call(() =>
            {
                // The gate is held by another snapshot write or by Dispose. After dispose the
                // nested Save is refused and logged, and Dispose does the final write itself.
                if (!Monitor.TryEnter(_saveGate))
                {
                    if (HasPendingSave())
                        Save();

                    return;
                }

                try
                {
                    // An earlier write may already have taken the request, leaving nothing to
                    // write.
                    if (HasPendingSave())
                        WriteSnapshot();
                }
                finally
                {
                    Monitor.Exit(_saveGate);
                }
            }, SaveDelay);
        }
        catch (ObjectDisposedException) when (_disposeRequested)
        {
            _logger.Info("File tree save refused: the tree is being disposed", _fileTreeStorage.FilePath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save file tree.", _fileTreeStorage.FilePath);
            // Fails the pending request, so WhenIdleAsync callers do not wait on a request that no
            // write will complete.
            CompletePendingSave(ex);
        }
    }

    public Task WhenIdleAsync()
    {
        lock (_flushLock)
        {
            // Throws once dispose has been requested, even while the final write is still running.
            ThrowIfDisposed();
            // Oldest unfinished request first: a still-running snapshot completes it before any new request does.
            return _pendingSaveTcs?.Task ?? _writingSaveTcs?.Task ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Flushes and releases the debouncer and writes any unsaved snapshot before cleanup.
    /// </summary>
    public void Dispose()
    {
        lock (_flushLock)
        {
            // A second call returns at once. The flag is set under _flushLock so it is ordered
            // against request creation in Save.
            if (_disposeRequested)
                return;

            _disposeRequested = true;
        }

        _debouncer.Flush();
        _debouncer.Dispose();
        // This wait blocks, unlike the worker's TryEnter, so the final write comes after any write
        // already in progress.
        lock (_saveGate)
        {
            // WriteSnapshot does not check the disposed flag, so it still runs here.
            if (HasPendingSave())
                WriteSnapshot();

            // _locker is still not disposed yet (just to do last save)
            using var _ = _locker.WriteLock();
            // The maps are cleared only after the final snapshot is on disk. Readers already throw
            // on the disposed flag.
            _nodesByPath.Clear();
            _nodesById.Clear();
            _childrenByParent.Clear();
            _cloudIdIndex.Clear();
        }
    }

    /// <summary>
    /// Checks whether node exists by stable local ID.
    /// </summary>
    /// <param name="localId">Stable local identifier.</param>
    /// <returns>True when node exists; otherwise false.</returns>
    public bool Exists(Guid localId) => TryGetNode(localId, out _);

    /// <summary>
    /// Finds the first directory that matches the predicate.
    /// </summary>
    /// <param name="predicate">Directory matcher.</param>
    /// <returns>Matching directory or null.</returns>
    public DirectoryNode? FindDirectory(Func<DirectoryNode, bool> predicate)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesByPath.Values.OfType<DirectoryNode>().FirstOrDefault(predicate);
    }

    /// <summary>
    /// Finds all nodes that match the predicate.
    /// </summary>
    /// <param name="predicate">Node matcher.</param>
    /// <returns>Matching nodes.</returns>
    public IReadOnlyCollection<IFileNode> FindAll(Predicate<IFileNode> predicate)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesByPath.Values.Where(x => predicate(x)).ToList();
    }

    /// <summary>
    /// Finds all directories that match the predicate.
    /// </summary>
    /// <param name="predicate">Directory matcher.</param>
    /// <returns>Matching directories.</returns>
    public IReadOnlyCollection<DirectoryNode> FindAllDirectories(Predicate<DirectoryNode> predicate)
    {
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();
        return _nodesByPath.Values.OfType<DirectoryNode>().Where(x => predicate(x)).ToList();
    }

    /// <summary>
    /// Traverses from a path upward until predicate matches.
    /// </summary>
    /// <param name="path">Starting absolute path.</param>
    /// <param name="predicate">Stop condition for nodes.</param>
    /// <returns>First matching node or null when not found.</returns>
    public DirectoryNode? TraverseUp(string path, Func<DirectoryNode, bool> predicate)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        using var _ = _locker.ReadLock();
        ThrowIfDisposed();

        var current = path;
        while (true)
        {
            if (!_nodesByPath.TryGetValue(current, out var node) || !node.IsDirectory)
                return null;

            var directory = (DirectoryNode)node;
            if (predicate(directory))
                return directory;

            var parent = Path.GetDirectoryName(current);
            if (parent is null)
                return null;

            current = parent;
        }
    }

    private static FileNode AsFileNode(IFileNode node)
    {
        if (node is not FileNode fileNode)
            throw new ArgumentException("Only a FileNode can take a cloud id", nameof(node));
        return fileNode;
    }

    private static string? GetParentKey(string path)
    {
        // A trailing separator is trimmed, so a directory path with or without one gets the same
        // parent. A one-character path, such as a root, is kept as it is.
        var scanPath = path.Length > 1 ? path.TrimEnd(Path.DirectorySeparatorChar) : path;
        var parent = Path.GetDirectoryName(scanPath);
        // GetDirectoryName gives null or empty for a root, so a root is never filed as anyone's
        // child.
        return string.IsNullOrEmpty(parent) ? null : parent.AddSlash();
    }

    private static void ValidateOnAdd(IFileNode file)
    {
        switch (file)
        {
            case IDocumentNode document:
                // A document that is not new locally must already carry a cloud parent id.
                if (!document.IsNewLocal) document.CloudParentId.ThrowIfNull();
                break;
            // Root and account-root directories are exempt. Any other directory that is not new
            // locally needs a cloud parent id.
            case DirectoryNode { Kind: not (DirectoryKind.AccountRoot or DirectoryKind.Root) } directory:
                if (!directory.IsNewLocal) file.CloudParentId.ThrowIfNull();
                break;
        }
    }

    private static bool IsLocalOnly(IFileNode node) =>
        node.IsNewLocal || node.HasLocalChanges || node.ContentState.HasFlag(ContentSyncStates.ChangedLocally);

    private static void CompleteSave(TaskCompletionSource<bool> save, Exception? saveException)
    {
        // Uses TrySet, so completing a request a second time has no effect.
        if (saveException is null)
            save.TrySetResult(true);
        else
            save.TrySetException(saveException);
    }

    private void RenameSubtree(string oldPath, string newPath, IFileNode node, bool localRename)
    {
        RenameNode(oldPath, newPath, node, localRename);
        // Old paths go in as removals and the moved nodes as upserts. Replay removes before it
        // upserts, so on reload the nodes end up under their new paths.
        var affectedOldPaths = new List<string> { oldPath };
        var affectedNodes = new List<IFileNode> { node };
        if (node.IsDocument)
        {
            // Both ancestor chains are recomputed, because the old parent lost a child and the new
            // parent gained one.
            PropagateChangesUp(oldPath);
            PropagateChangesUp(newPath);
            JournalChange(affectedOldPaths, affectedNodes);
            Save();
            return;
        }

        // Rebase descendants by the directory's old prefix. Paths can include backslashes, so slash-replacement
        // prefix matching is not safe across platforms.
        var descendants = GetSubtree(oldPath);
        // The directory is already keyed by newPath, so the search by oldPath finds only
        // descendants still under their old paths.
        foreach (var descendant in descendants)
        {
            var descendantOldPath = descendant.Path;
            // The prefix match ignores case but keeps length, so the suffix starts at
            // oldPath.Length. For example, with oldPath "/a/b" and newPath "/a/c", "/a/b/x/y"
            // becomes "/a/c/x/y".
            var descendantNewPath = newPath + descendantOldPath.Substring(oldPath.Length);
            RenameNode(descendantOldPath, descendantNewPath, descendant, localRename);
            affectedOldPaths.Add(descendantOldPath);
            affectedNodes.Add(descendant);
        }

        PropagateChangesUp(oldPath);
        PropagateChangesUp(newPath);
        JournalChange(affectedOldPaths, affectedNodes);
        Save();
    }

    private void RenameNode(string oldPath, string newPath, IFileNode node, bool localRename)
    {
        Debug((oldPath, newPath, node));
        // The node is unindexed under its old path before Path changes. IndexChild below files it
        // under the new parent.
        UnindexChild(oldPath);
        // Read before Path is overwritten, so OldPath gets the path being left.
        node.OldPath = localRename ? node.Path : null;
        node.Path = newPath;
        var newPathParent = newPath.GetParent();
        if (newPathParent is null)
        {
            throw new InvalidOperationException("New path cannot be root");
        }

        var oldPathParent = oldPath.GetParent();
        // Account and cloud parent change only when the parent directory changes. A rename inside
        // the same directory keeps them.
        if (!string.Equals(oldPathParent, newPathParent, StringComparison.OrdinalIgnoreCase))
        {
            if (TryGetDirectory(newPathParent, out var newParent))
            {
                node.OldAccountId = node.AccountId;
                node.AccountId = newParent.AccountId;
                node.OldParentId = node.CloudParentId;
                node.CloudParentId = newParent.CloudId;
            }
            else
            {
                // When the new parent is missing, the node keeps its old account and cloud parent
                // ids.
                _logger.Warn("Unable to find parent directory", oldPath, newPath);
            }
        }

        _nodesByPath.Remove(oldPath);
        // A map entry that still stays under newPath and belongs to another node is dropped here.
        // Overwriting it blind would strand the replaced node under its old path while its local id
        // kept pointing at it.
        if (_nodesByPath.TryGetValue(newPath, out var replaced) && !ReferenceEquals(replaced, node))
        {
            _logger.Warn("Rename displaced the node holding the target path", oldPath, newPath, replaced.LocalId);
            if (replaced.LocalId != node.LocalId)
                _nodesById.Remove(replaced.LocalId);
            _cloudIdIndex.Remove(replaced);
        }
        _nodesByPath[newPath] = node;
        IndexChild(node);
    }

    private void CompletePendingSave(Exception? saveException = null)
    {
        // The request is detached first, so any Save after this point gets a fresh one.
        var save = TakePendingSave();
        if (save is null)
            return;

        CompleteSave(save, saveException);
    }

    private TaskCompletionSource<bool>? TakePendingSave()
    {
        lock (_flushLock)
        {
            var save = _pendingSaveTcs;
            _pendingSaveTcs = null;
            return save;
        }
    }

    private bool HasPendingSave()
    {
        lock (_flushLock)
        {
            return _pendingSaveTcs is not null;
        }
    }

    private void WriteSnapshot()
    {
        TaskCompletionSource<bool>? save = null;
        Exception? saveException = null;
        try
        {
            Dictionary<string, IFileNode> snapshot;
            long journaledUpTo;
            using (_locker.WriteLock())
            {
                // Cut the snapshot and its journal position together, under the same lock the journal
                // records change under, so the snapshot holds exactly the records up to journaledUpTo.
                journaledUpTo = _journal.LastAppendedSequence;
                // This is a shallow copy. The node objects are shared with the live tree, and only
                // the map is private to this write.
                snapshot = new Dictionary<string, IFileNode>(_nodesByPath, _nodesByPath.Comparer);
                // The request is claimed in the same locked section, so any later Save creates a
                // new request for the next snapshot.
                save = BeginWrite();
            }
            // Disk I/O runs outside _locker, so the tree stays usable during the write.
            _fileTreeStorage.Write(snapshot);
            // The journal is told only after a successful write. On failure its records stay for
            // replay.
            _journal.OnSnapshotSaved(journaledUpTo);
        }
        catch (Exception ex)
        {
            saveException = ex;
            _logger.Error(ex, "Failed to save file tree.", _fileTreeStorage.FilePath);
        }
        finally
        {
            // save is null only when the failure came before BeginWrite, and in that case the
            // pending request gets the error.
            if (save is not null)
                EndWrite(save, saveException);
            else
                CompletePendingSave(saveException);
        }
    }

    // Takes the pending save request, creating one when none is pending, and marks it as the one
    // being written.
    private TaskCompletionSource<bool> BeginWrite()
    {
        lock (_flushLock)
        {
            // Creates a request when none is pending, so EndWrite always has one to complete.
            var save = _pendingSaveTcs ?? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingSaveTcs = null;
            _writingSaveTcs = save;
            return save;
        }
    }

    // Clears the request being written and completes it with the outcome of the write.
    private void EndWrite(TaskCompletionSource<bool> save, Exception? saveException)
    {
        lock (_flushLock)
        {
            // Cleared before completion, since the write is finished by now and WhenIdleAsync
            // should stop returning it.
            _writingSaveTcs = null;
        }
        CompleteSave(save, saveException);
    }

    private void CleanupRemovedNodes(IEnumerable<IFileNode> nodes, TrashReason reason)
    {
        foreach (var doc in nodes.OfType<DocumentNode>())
        {
            try
            {
                doc.MoveContentToTrash(reason);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to move the content of a removed node to the trash", doc.Path);
            }
        }
    }

    // Journals the change when the node needs it. Called under _locker.
    private void JournalUpsert(IFileNode node)
    {
        // A node with a pending record is journaled again even without local changes, so replay
        // ends on its current state and not on the older record.
        if (NeedsJournalUpsert(node))
            JournalChange([], [node]);
    }

    // True for a node other than a root directory that has local changes or already has a pending
    // record in the journal. Called under _locker.
    private bool NeedsJournalUpsert(IFileNode node) =>
        node is not IDirectoryNode { Kind: DirectoryKind.AccountRoot or DirectoryKind.Root } &&
        (IsLocalOnly(node) || _journal.HasPendingRecordFor(node.LocalId));

    private void JournalRemoval(IReadOnlyList<string> paths)
    {
        // An empty removal writes no record.
        if (paths.Count == 0) return;
        JournalChange(paths, []);
    }

    private void JournalChange(IReadOnlyList<string> removedPaths, IReadOnlyList<IFileNode> upsertedNodes)
    {
        _journal.Append(removedPaths, upsertedNodes);
    }

    // Replays the journal tail the last snapshot missed into the tree. Called under _locker, before
    // the local-id index is rebuilt from the paths the replay reaches.
    private void Replay(IReadOnlyList<FileTreeChange> pending)
    {
        // This early return also guards pending[^1] in the log call below.
        if (pending.Count == 0) return;

        foreach (var change in pending)
        {
            // Within one change, removals go first. A change that drops and re-adds the same key,
            // such as a case-only rename, therefore ends with the node present.
            foreach (var path in change.RemovedPaths)
                _nodesByPath.Remove(path);
            // A later change for the same path overwrites an earlier one, so the last record wins.
            foreach (var node in change.UpsertedNodes)
                _nodesByPath[node.Path] = node;
        }

        _logger.Info($"Replayed {pending.Count} file tree changes the snapshot did not carry",
            _journal.SnapshotSequence, pending[^1].Sequence);
    }

    // Keeps the path index in step with the nodes themselves: a persisted node stored under a path it
    // has left is indexed by its own path. Called under _locker, while loading the snapshot.
    private void RebuildPathIndex(Dictionary<string, IFileNode> persisted)
    {
        // The comparer is case-insensitive whatever comparer the persisted map used.
        _nodesByPath = new Dictionary<string, IFileNode>(persisted.Count, StringComparer.OrdinalIgnoreCase);
        var rekeyed = 0;
        string? firstRekeyed = null;
        // Nodes stored under a key other than their own path: such a node wins a collision over a node
        // still holding that key.
        var stale = new HashSet<Guid>();
        foreach (var (key, node) in persisted)
        {
            var path = node.Path;
            var moved = !string.Equals(key, path, StringComparison.OrdinalIgnoreCase);
            if (moved)
            {
                rekeyed++;
                firstRekeyed ??= key;
                stale.Add(node.LocalId);
            }
            if (_nodesByPath.TryAdd(path, node))
                continue;

            var winner = _nodesByPath[path];
            var loser = node;
            // A moved node replaces a node that still held its key. When both moved, or when the
            // newcomer did not move, the first one stays. For example, {"/a/x": N1 at "/a/x",
            // "/a/old": N2 at "/a/x"} keeps N2 under "/a/x" in either order.
            if (moved && !stale.Contains(winner.LocalId))
            {
                _nodesByPath[path] = node;
                (loser, winner) = (winner, loser);
            }
            var keptLocalId = winner.LocalId;
            var droppedLocalId = loser.LocalId;
            // The losing node is dropped from the tree, and its local changes appear only in this
            // warning.
            var droppedLocalChanges = loser.LocalChanges;
            _logger.Warn("Duplicate path in the persisted tree; keeping one node",
                path, keptLocalId, droppedLocalId, droppedLocalChanges);
        }
        if (rekeyed > 0)
            _logger.Info("Persisted nodes stored under a path they had left; indexed by their own path",
                rekeyed, firstRekeyed);
    }

    // Keeps _childrenByParent in step with _nodesByPath: each node is listed under its parent's path.
    // Called under _locker, after any operation that adds, removes or renames entries.
    private void IndexChild(IFileNode node)
    {
        var parentKey = GetParentKey(node.Path);
        if (parentKey is null) return;
        if (!_childrenByParent.TryGetValue(parentKey, out var children))
        {
            children = new Dictionary<string, IFileNode>(StringComparer.OrdinalIgnoreCase);
            _childrenByParent[parentKey] = children;
        }

        // Entries are keyed by full path, so re-indexing the same node replaces its entry.
        children[node.Path] = node;
    }

    private void UnindexChild(string path)
    {
        var parentKey = GetParentKey(path);
        if (parentKey is null || !_childrenByParent.TryGetValue(parentKey, out var children)) return;

        children.Remove(path);
        // Empty child maps are removed, so a directory without children has no entry at all.
        if (children.Count == 0)
            _childrenByParent.Remove(parentKey);
    }

    private void RebuildChildIndex()
    {
        _childrenByParent = new Dictionary<string, Dictionary<string, IFileNode>>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in _nodesByPath.Values)
            IndexChild(node);
    }

    // Keeps the cloud id index in step with the node: off while it holds a path in the tree, then on again.
    // Called under _locker, so the index cannot be mid-rebuild.
    private void AssignCloudIdAndRefile(FileNode node, long? cloudId)
    {
        // Only the instance indexed under its own path is refiled. A node the tree does not hold
        // gets its id changed without touching the index.
        var indexed = _nodesByPath.TryGetValue(node.Path, out var current) && ReferenceEquals(current, node);
        if (indexed) _cloudIdIndex.Remove(node);
        node.AssignCloudId(cloudId);
        if (indexed) _cloudIdIndex.Add(node);
    }

    // Every persisted node should sit under a directory in the tree itself or directly under a root.
    // Warns about nodes whose parent directory is missing from the tree.
    private void WarnAboutOrphans()
    {
        var orphans = 0;
        string? firstOrphan = null;
        foreach (var node in _nodesByPath.Values)
        {
            var parentKey = GetParentKey(node.Path);
            // No parent, or directly under the root "/"
            if (parentKey is null || parentKey.Length == 1) continue;
            // The trailing separator is trimmed to look the parent up under its own path key.
            if (_nodesByPath.ContainsKey(parentKey.TrimEnd(Path.DirectorySeparatorChar))) continue;

            orphans++;
            firstOrphan ??= node.Path;
        }

        if (orphans > 0)
            _logger.Warn("Persisted nodes whose parent is not in the tree", orphans, firstOrphan);
    }

    // Rebuilds the local-id index from the path index. Called under _locker, after the nodes map is complete.
    private void RebuildIdIndex()
    {
        _nodesById = new Dictionary<Guid, IFileNode>(_nodesByPath.Count);
        foreach (var node in _nodesByPath.Values)
        {
            // On a duplicate, the node met first in path-index order keeps the id. The other stays
            // reachable by path only.
            if (!_nodesById.TryAdd(node.LocalId, node))
                _logger.Warn("Duplicate local id in the persisted tree; keeping the first node",
                    node.LocalId, node.Path);
        }
    }

    // Loads the snapshot, applies the change journal written after it (the tail from before a crash,
    // entries on disk but missing from the snapshot), then indexes ids/children and rebuilds cloud ids.
    private void Load()
    {
        // Both reads happen before the lock and fall back to empty on failure, so a read error
        // never stops construction.
        var persisted = ReadSnapshotOrEmpty();
        var pending = ReadPendingOrEmpty(persisted.IsPreviousGeneration);
        using var _ = _locker.WriteLock();
        try
        {
            // Order matters: replay touches only the path index, so the id, child and cloud id
            // indexes are rebuilt after it from the final paths.
            RebuildPathIndex(persisted.Nodes);
            Replay(pending);
            RebuildIdIndex();
            RebuildChildIndex();
            _cloudIdIndex.Rebuild(_nodesByPath.Values);
            WarnAboutOrphans();
        }
        catch (Exception ex)
        {
            // Any failure while indexing leaves a fully empty tree rather than partly built
            // indexes.
            _logger.Error(ex, ex.Message, _fileTreeStorage.FilePath);
            _nodesByPath = new Dictionary<string, IFileNode>(StringComparer.OrdinalIgnoreCase);
            _nodesById = new Dictionary<Guid, IFileNode>();
            _childrenByParent = new Dictionary<string, Dictionary<string, IFileNode>>(StringComparer.OrdinalIgnoreCase);
            _cloudIdIndex.Clear();
        }
    }

    private PersistedFileTree ReadSnapshotOrEmpty()
    {
        try
        {
            return _fileTreeStorage.Read();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to read the persisted file tree", _fileTreeStorage.FilePath);
            // An unreadable snapshot starts from an empty case-insensitive map, and the journal
            // tail is still replayed onto it.
            return new PersistedFileTree(new Dictionary<string, IFileNode>(StringComparer.OrdinalIgnoreCase), true);
        }
    }

    private IReadOnlyList<FileTreeChange> ReadPendingOrEmpty(bool snapshotIsPreviousGeneration)
    {
        try
        {
            return snapshotIsPreviousGeneration ? _journal.ReadPendingForPreviousGeneration() : _journal.ReadPending();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to read the file tree journal", _fileTreeStorage.FilePath);
            // A journal read failure drops the tail, and only the snapshot is loaded.
            return [];
        }
    }

    private void Debug(object? data, [CallerMemberName] string? caller = null)
    {
        _debugLogger.Debug(caller ?? "", data);
    }

    private void ThrowIfDisposed()
    {
        // Only the flag is checked, so calls are refused from the moment Dispose starts, even
        // while its final write runs.
        if (_disposeRequested)
            throw new ObjectDisposedException(nameof(FileTree));
    }
}
