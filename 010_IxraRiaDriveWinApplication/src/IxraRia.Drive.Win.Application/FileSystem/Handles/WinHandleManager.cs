using System.IO;
using DokanNet;
using System.Linq;
using System.Collections.Generic;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.FileSystem.FileTree;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.FileSystem.Handles;

/// <summary>
/// Dokan implementation of IHandleManager.
/// Thread-safe management of file handles with sharing validation.
/// </summary>
public class WinHandleManager : IHandleManager
{
    private readonly IDocumentVersionStore _versionStore;

    private readonly object _lock;
    private readonly Dictionary<IFileNode, List<FileHandle>> _nodeHandles;

    public WinHandleManager(IDocumentVersionStore versionStore)
    {
        _versionStore = versionStore;

        _lock = new object();
        _nodeHandles = new Dictionary<IFileNode, List<FileHandle>>();
    }

    /// <summary>
    /// Gets the count of tracked nodes.
    /// </summary>
    public int TrackedNodeCount
    {
        get
        {
            lock (_lock)
            {
                return _nodeHandles.Count;
            }
        }
    }

    /// <summary>
    /// Gets the total count of all open handles.
    /// </summary>
    public int TotalHandleCount
    {
        get
        {
            lock (_lock)
            {
                return _nodeHandles.Values.Sum(handles => handles.Count);
            }
        }
    }

    /// <inheritdoc/>
    public FileHandle? CreateHandle(IFileNode node, FileAccess access, FileShare share)
    {
        FileHandle handle;

        lock (_lock)
        {
            // The node's list is created on the first open, and RemoveHandle drops it once it
            // empties. A tracked node therefore always has at least one handle.
            if (_nodeHandles.TryGetValue(node, out var handles))
            {
                if (!CanShare(handles, access, share))
                {
                    return null;
                }
            }
            else
            {
                handles = [];
                _nodeHandles.Add(node, handles);
            }

            // The handle joins the list inside the lock, so a concurrent open on the same node
            // already sees it in its sharing check.
            handle = new FileHandle(node, access, share);
            handles.Add(handle);
        }

        // Pinning runs after the lock is released, so the version store is never called while
        // _lock is held. For that short window the handle is listed but has no pin.
        PinCurrentVersion(node, handle);

        return handle;
    }

    /// <inheritdoc/>
    public bool RemoveHandle(IFileNode node, FileHandle handle)
    {
        try
        {
            lock (_lock)
            {
                if (!_nodeHandles.TryGetValue(node, out var handles) || !handles.Remove(handle))
                {
                    return false;
                }

                // Removing the empty list keeps TrackedNodeCount equal to the number of nodes that
                // have open handles.
                if (handles.Count == 0)
                    _nodeHandles.Remove(node);

                return true;
            }
        }
        finally
        {
            // This runs in finally, so the pin is dropped even when the handle was not found and
            // false is returned.
            _versionStore.UnpinHandle(handle.Id);
        }
    }

    /// <summary>
    /// Checks if a node has any handles open for writing.
    /// </summary>
    /// <param name="node">The node to check</param>
    /// <returns>True if any handle has write access</returns>
    public bool HasWriteHandles(IFileNode node)
    {
        lock (_lock)
        {
            return _nodeHandles.TryGetValue(node, out var handles)
                && handles.Any(h => h.IsWriteable);
        }
    }

    /// <summary>
    /// Gets the count of open handles for a node.
    /// </summary>
    /// <param name="node">The node to check</param>
    /// <returns>The number of open handles</returns>
    public int GetHandleCount(IFileNode node)
    {
        lock (_lock)
        {
            return _nodeHandles.TryGetValue(node, out var handles) ? handles.Count : 0;
        }
    }

    /// <summary>
    /// Clears all handle tracking. Use with caution.
    /// </summary>
    public void CleanupAllHandles()
    {
        List<IFileNode> drainedNodes;

        lock (_lock)
        {
            // The keys are copied and the map cleared under the lock. Staging release and
            // unpinning then run outside it.
            drainedNodes = [.. _nodeHandles.Keys];
            _nodeHandles.Clear();
        }

        try
        {
            foreach (var document in drainedNodes.OfType<IDocumentNode>())
            {
                document.ReleaseStagingHandle();
            }
        }
        finally
        {
            // This runs in finally, so every pin is dropped even if releasing a staging handle
            // throws.
            _versionStore.UnpinAll();
        }
    }
    
    /// <summary>
    /// Re-pins every handle open on a node to the version that just became current, so the
    /// holder of an open read keeps the content it was reading while later readers move on.
    /// </summary>
    public void RepinNode(IFileNode node, string? versionId)
    {
        List<FileHandle>? handles;

        lock (_lock)
        {
            if (!_nodeHandles.TryGetValue(node, out handles)) return;

            // The list is copied so the walk below, done outside the lock, is not broken by a
            // concurrent open or close.
            handles = handles.ToList();
        }

        foreach (var handle in handles)
        {
            handle.PinnedVersionId = versionId;

            _versionStore.RepinHandle(handle.Id, node.LocalId, versionId);
            
            // A recorded diff is bound to the version it was taken against - once that revision
            // is replaced the diff has no base to sit on, so the handle falls back to the
            // staging content, which the seal fills on release
            handle.PinnedDiffVersionId = null;

            // The diff pin must be dropped together with PinnedDiffVersionId, or the store keeps a
            // diff bound to the replaced version.
            _versionStore.UnpinDiff(handle.Id);
        }

        // A handle that closed while the re-pin was walking the list left its entry behind -
        // it is no longer there to release it when the walk is done
        ReleasePinsOfClosedHandles(node, handles);
    }

    /// <inheritdoc/>
    public bool IsLastHandle(IDokanFileInfo info)
    {
        if (info.Context is not FileHandle handle) return false;

        lock (_lock)
        {
            if (!_nodeHandles.TryGetValue(handle.Node, out var handles)) return false;

            // This is true only when exactly one handle remains and it is this very instance. A
            // context that is not a FileHandle, or an untracked node, gives false.
            return handles.Count == 1 && ReferenceEquals(handles[0], handle);
        }
    }
    
    /// <inheritdoc/>
    public void PinCurrentVersion(IFileNode node, FileHandle handle)
    {
        // Only document nodes carry versions. Directories and account nodes are left unpinned, so
        // their PinnedVersionId stays null.
        if (node is not DocumentNode) return;

        // No content anywhere yet - a new file whose first write is being staged. The handle
        // goes on with nothing pinned, and RepinNode attaches it to the upload once it lands.
        handle.PinnedVersionId = _versionStore.TryPinCurrent(node.LocalId, handle.Id);
    }

    /// <inheritdoc/>
    public void PinVersion(IFileNode node, FileHandle handle, string versionId)
    {
        if (node is not DocumentNode) return;

        handle.PinnedVersionId = versionId;

        _versionStore.RepinHandle(handle.Id, node.LocalId, versionId);
    }

    /// <inheritdoc/>
    public void PinDiffVersion(IFileNode node, FileHandle handle, string versionId)
    {
        if (node is not DocumentNode) return;

        handle.PinnedDiffVersionId = versionId;

        _versionStore.PinDiffVersion(handle.Id, node.LocalId, versionId);
    }

    /// <inheritdoc/>
    public bool HasReadableVersion(FileHandle handle)
    {
        // Both parts are needed: a handle with no pinned version, or one whose version has no
        // local path, counts as unreadable.
        return handle.PinnedVersionId is { } versionId
            && _versionStore.GetVersionPath(handle.Node.LocalId, versionId) is not null;
    }

    /// <summary>
    /// Checks if a new handle can be granted given existing handles.
    /// </summary>
    private static bool CanShare(List<FileHandle> handles, FileAccess requestedAccess, FileShare requestedShare)
    {
        // Check against each existing handle
        foreach (var existing in handles)
        {
            // One incompatible handle is enough to refuse. For example, an existing handle with
            // Share=Read blocks every request for WriteData.
            if (!CheckCompatibility(existing, requestedAccess, requestedShare))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks if a new handle is compatible with an existing handle.
    /// Implements Windows file sharing semantics.
    /// </summary>
    private static bool CheckCompatibility(FileHandle existing, FileAccess requestedAccess, FileShare requestedShare)
    {
        // If the requested handle wants write access, the existing handle must allow write-sharing
        if ((requestedAccess.HasFlag(FileAccess.WriteData) ||
             requestedAccess.HasFlag(FileAccess.GenericWrite)) &&
            !existing.Share.HasFlag(FileShare.Write))
        {
            return false;
        }

        // If the existing handle has write access, the requested handle must allow write-sharing
        if (existing.IsWriteable && !requestedShare.HasFlag(FileShare.Write))
        {
            return false;
        }

        // Only write sharing is checked here; FileShare.Read and FileShare.Delete are never looked
        // at.
        return true;
    }

    private void ReleasePinsOfClosedHandles(IFileNode node, List<FileHandle> repinnedHandles)
    {
        List<FileHandle> liveHandles;

        lock (_lock)
        {
            // If the node was dropped entirely, the live list is empty and every re-pinned handle
            // is treated as closed.
            liveHandles = _nodeHandles.TryGetValue(node, out var handles)
                ? [.. handles]
                : [];
        }

        // FileHandle does not override Equals, so Contains matches by reference. A handle counts
        // as closed only if that exact instance is gone.
        foreach (var stale in repinnedHandles.Where(handle => !liveHandles.Contains(handle)))
        {
            _versionStore.UnpinHandle(stale.Id);
        }
    }
}
