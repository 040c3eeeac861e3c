/*
 * Serves the Dokan create/open callback for one path. It drops a few shell metadata names, makes
 * sure the parent chain is in the tree, and rejects paths whose parent directory is missing. It
 * then takes a write lock on the path and branches on the FileMode: it opens existing nodes,
 * truncates them, or builds new local nodes, adds them to the tree and queues them for outgoing
 * sync. For files, a handle from the handle manager is stored in info.Context for later callbacks.
 * A TimeoutException is reported as STATUS_IO_TIMEOUT, and any other exception goes through
 * ExceptionToStatus.
 */
using DokanNet;
using IxraRia.Application.Exceptions;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Win.Application.FileSystem.Extensions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using FileAccess = DokanNet.FileAccess;
using File = System.IO.File;
using Directory = System.IO.Directory;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen;

public class HandlerOpenFile : FileOperationHandlerBase
{
    private readonly IHandleManager _handleManager;
    private readonly IIncomeSyncService _incomeSync;
    private readonly IDirectoryResyncScheduler _resyncScheduler;
    private readonly IOutcomeSyncService _outcomeSync;
    private readonly TempFileChecker _tempFileChecker;
    private readonly INodeFactory _nodeFactory;
    /// <summary>
    /// Gives write locks per path for the whole open, and upgrade and write locks per node around
    /// attribute and content changes.
    /// </summary>
    private readonly FileLocker _locker;

    public HandlerOpenFile(
        IFileTree fileTree,
        INodeFactory nodeFactory,
        IHandleManager handleManager,
        IIncomeSyncService incomeSync,
        IDirectoryResyncScheduler resyncScheduler,
        IOutcomeSyncService outcomeSync,
        TempFileChecker tempFileChecker,
        FileLocker locker) : base(fileTree)
    {
        _handleManager = handleManager;
        _incomeSync = incomeSync;
        _resyncScheduler = resyncScheduler;
        _outcomeSync = outcomeSync;
        _tempFileChecker = tempFileChecker;
        _nodeFactory = nodeFactory;
        _locker = locker;
    }

    /// <summary>
    /// The order matters. Parents are loaded before the parent-existence check, and that check runs
    /// before any lock or node lookup. Directories return Success without creating a handle, so
    /// info.Context stays unset for them.
    /// </summary>
    public NtStatus Handle(string path, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        try
        {
            // Matching is by suffix only, so any path ending in one of these names is reported as
            // missing, whatever its folder.
            if (IsSystemFile(path))
                return DokanResult.FileNotFound;

            // This has to run before the parent check below, or a parent that exists remotely but
            // is not loaded yet would give PathNotFound.
            EnsureParentsLoaded(path);

            // For the root "\" GetDirectoryName returns null, so the parent check is skipped. For
            // "\a" the parent is "\".
            var parentPath = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parentPath) && !FileTree.DirectoryExists(parentPath))
                return DokanResult.PathNotFound;

            // https://github.com/dokan-dev/dokan-dotnet/wiki/File-Operation-Workflow#directory-aware-handlers
            // For a directory, that means you can check the info.IsDirectory attribute and ignore mode- and access-Parameters if it is set.
            // Furthermore Dokan also sets this attribute if the path ends in a DirectorySeperatorChar (“\”) i.e. your GetFileInformation()
            // can rely on info.IsDirectory also being set on path\ queries.
            info.IsDirectory = info.IsDirectory || path.EndsWith(Path.DirectorySeparatorChar);

            // This lock is held until the method returns. It serializes concurrent opens and
            // creates of the same path across the lookup-then-create steps below.
            using var lockHandle = _locker.WriteLock(path);
            switch (mode)
            {
                // Append is treated exactly like Open here. Any end-of-file positioning is left to
                // later write callbacks.
                case FileMode.Open or FileMode.Append:
                {
                    if (!FileTree.TryGetNode(path, out var node))
                        return DokanResult.FileNotFound;

                    if (node.IsDirectory)
                    {
                        info.IsDirectory = true;
                        return DokanResult.Success;
                    }

                    // The cast assumes every node in the tree is an ILocalNode.
                    using var _ = _locker.UpgradeLock((ILocalNode)node);

                    // Only documents can be read-only here. A read-only document still opens if
                    // the mask asks for no WriteData, GenericWrite or AppendData.
                    if (node is IDocumentNode { IsReadonly: true } && HasWriteAccess(access))
                        return DokanResult.AccessDenied;

                    return CreateFileHandle(node, access, share, info);
                }
                case FileMode.Truncate:
                {
                    if (!FileTree.TryGetNode(path, out var node))
                        return DokanResult.FileNotFound;

                    if (node.IsDirectory)
                    {
                        info.IsDirectory = true;
                        return DokanResult.Success;
                    }

                    using var _ = _locker.UpgradeLock((ILocalNode)node);

                    if (node is IDocumentNode { IsReadonly: true } && HasWriteAccess(access))
                        return DokanResult.AccessDenied;

                    // The handle is created before truncating. If another handle's sharing mode
                    // blocks this open, the content is left untouched.
                    var result = CreateFileHandle(node, access, share, info);
                    if (result != DokanResult.Success)
                        return result;

                    if (node is IDocumentNode document)
                    {
                        // Resize(0) runs under the node's write lock, so readers holding the
                        // upgrade lock don't see a half-truncated document.
                        using var writeLock = _locker.WriteLock((ILocalNode)node);
                        document.Resize(0);
                    }

                    return result;
                }
                case FileMode.CreateNew:
                {
                    // Exists matches files and directories alike, so CreateNew fails on a name
                    // collision of either kind.
                    if (FileTree.Exists(path))
                        return DokanResult.FileExists;

                    if (string.IsNullOrEmpty(parentPath) || !FileTree.TryGetDirectory(parentPath, out var parent))
                        return DokanResult.PathNotFound;

                    // We don't allow creating files in the account root or the root.
                    if ((parent is { IsAccountRoot: true } or { IsRoot: true }) && !info.IsDirectory)
                    {
                        // STATUS_PRIVILEGE_NOT_HELD
                        return unchecked((NtStatus)0xC0000061);
                    }

                    // A new directory gets no handle and returns Success. A new document gets a
                    // handle just like an opened one.
                    var node = CreateLocalNode(path, parent, info.IsDirectory);
                    node.SetAttributes(CreatedNodeAttributes(node, attributes));
                    FileTree.AddOrUpdate(node);

                    // The Created flag is set on the node before it is queued, so the sync service
                    // sees why it was sent.
                    node.LocalChanges |= ChangeTypes.Created;
                    _outcomeSync.SendToSync(node, ChangeTypes.Created);

                    return info.IsDirectory ? DokanResult.Success : CreateFileHandle(node, access, share, info);
                }
                case FileMode.Create or FileMode.OpenOrCreate:
                {
                    // On a kind mismatch, asking for a directory where a file exists gives
                    // STATUS_NOT_A_DIRECTORY. Asking for a file where a directory exists gives
                    // FileNotFound.
                    if (FileTree.TryGetNode(path, out var node))
                    {
                        // STATUS_NOT_A_DIRECTORY
                        if (info.IsDirectory != node.IsDirectory)
                            return info.IsDirectory ? unchecked((NtStatus)0xC0000103) : DokanResult.FileNotFound;

                        if (node.IsDirectory)
                            return DokanResult.Success;

                        using var _ = _locker.UpgradeLock((ILocalNode)node);

                        if (node is IDocumentNode { IsReadonly: true } && HasWriteAccess(access))
                            return DokanResult.AccessDenied;

                        // Only Create rewrites attributes on an existing node. OpenOrCreate keeps
                        // the stored attributes as they are.
                        if (mode == FileMode.Create)
                        {
                            using var writeLock = _locker.WriteLock((ILocalNode)node);
                            var attrs = MergeAttributes(node.GetAttributes(), attributes);
                            node.SetAttributes(CreatedNodeAttributes(node, attrs));
                        }

                        var result = CreateFileHandle(node, access, share, info);
                        // Truncation only happens when the handle was granted. OpenOrCreate never
                        // truncates an existing document.
                        if (result == DokanResult.Success && mode == FileMode.Create && node is IDocumentNode document)
                        {
                            using var writeLock = _locker.WriteLock((ILocalNode)node);
                            document.Resize(0);
                        }

                        return result;
                    }

                    // From here on, no node exists at the path, so both modes create one, with the
                    // same root and account-root restriction as CreateNew.
                    if (string.IsNullOrEmpty(parentPath) || !FileTree.TryGetDirectory(parentPath, out var parent))
                        return DokanResult.PathNotFound;

                    // We don't allow creating files in the account root or the root.
                    if ((parent is { IsAccountRoot: true } or { IsRoot: true }) && !info.IsDirectory)
                    {
                        // STATUS_PRIVILEGE_NOT_HELD
                        return unchecked((NtStatus)0xC0000061);
                    }

                    var newNode = CreateLocalNode(path, parent, info.IsDirectory);
                    newNode.SetAttributes(CreatedNodeAttributes(newNode, attributes));
                    FileTree.AddOrUpdate(newNode);

                    newNode.LocalChanges |= ChangeTypes.Created;
                    _outcomeSync.SendToSync(newNode, ChangeTypes.Created);

                    return info.IsDirectory ? DokanResult.Success : CreateFileHandle(newNode, access, share, info);
                }
                default:
                    // FileMode values outside the handled cases are rejected rather than treated
                    // as Open.
                    return DokanResult.InvalidParameter;
            }
        }
        catch (TimeoutException ex)
        {
            // The sync-over-async tree access outlived the callback's deadline budget (DokanCallbackBudget).
            Logger.Warn(ex, "Open gave up waiting for the tree inside the callback budget", path, mode);
            // STATUS_IO_TIMEOUT
            return unchecked((NtStatus)0xC00000B5);
        }
        catch (Exception ex)
        {
            GenericExceptionLoggingExtensions.LogGenericException(Logger, ex,
                "Failed to handle file operation",
                path);

            // Not-found, access, argument and IO errors are mapped to specific NTSTATUS codes;
            // anything unrecognised becomes a generic error.
            return ExceptionToStatus.Convert(ex);
        }
    }

    /// <summary>
    /// Merges a requested attribute set into the stored attributes of an opened node.
    /// Normal is only kept when no other attribute is set.
    /// </summary>
    private static FileAttributes MergeAttributes(FileAttributes stored, FileAttributes requested)
    {
        // For example, stored None with requested Normal stays Normal. Stored Hidden with
        // requested Archive|Normal gives Hidden|Archive, because Normal is removed.
        var merged = stored | requested;
        return merged == FileAttributes.Normal
            ? merged
            : merged & ~FileAttributes.Normal;
    }

    /// <summary>
    /// A document recognised as a temporary file gets FileAttributes.Temporary in addition to the requested attributes.
    /// </summary>
    private FileAttributes CreatedNodeAttributes(IFileNode node, FileAttributes requested)
    {
        // Any node that is not a directory is cast to DocumentNode for the temp-file check.
        if (node.IsDirectory || !_tempFileChecker.IsTempFile((DocumentNode)node))
            return requested;

        return requested | FileAttributes.Temporary;
    }

    private IFileNode CreateLocalNode(string path, DirectoryNode parent, bool isDirectory)
    {
        // The factory call is awaited synchronously within the Dokan callback budget. If it
        // overruns, a TimeoutException reaches the catch in Handle.
        if (isDirectory)
            return DokanCallbackBudget.RunSyncWithinDokanTimeout(_nodeFactory.CreateDirectory(path, DirectoryKind.Default, parent));

        var node = DokanCallbackBudget.RunSyncWithinDokanTimeout(_nodeFactory.CreateDocument(path, parent));
        // New documents start their content here, so a handle created right after has content to
        // read and write.
        node.BeginContent();
        return node;
    }

    /// <summary>
    /// If the path itself is not a known directory (this includes every file path), the parents are
    /// fetched through income sync and the method waits for that. For a known directory, each
    /// ancestor that is already loaded is only scheduled for a background resync.
    /// </summary>
    private void EnsureParentsLoaded(string path)
    {
        if (path.IsRoot())
            return;

        if (!FileTree.TryGetDirectory(path, out var parentNode))
        {
            DokanCallbackBudget.RunSyncWithinDokanTimeout(_incomeSync.SyncParents(path));
            return;
        }

        foreach (var parentDirectory in path.GetParentDirectories())
        {
            if (FileTree.TryGetDirectory(parentDirectory, out var directoryNode))
                _resyncScheduler.Schedule(directoryNode);
        }
    }

    /// <summary>
    /// The flags match FileAccessExtensions.HasWriteAccess: WriteData, GenericWrite or AppendData
    /// all count as writing.
    /// </summary>
    private bool HasWriteAccess(FileAccess access)
    {
        return access.HasFlag(FileAccess.WriteData) ||
               access.HasFlag(FileAccess.GenericWrite) ||
               access.HasFlag(FileAccess.AppendData);
    }

    private bool IsSystemFile(string path)
    {
        return path.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("thumbs.db", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("autorun.inf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null handle from the handle manager means the requested access or share mode conflicts
    /// with an open handle, so it is reported as SharingViolation.
    /// </summary>
    private NtStatus CreateFileHandle(IFileNode node, FileAccess access, FileShare share, IDokanFileInfo info)
    {
        var handle = _handleManager.CreateHandle(node, access, share);

        if (handle == null)
            return DokanResult.SharingViolation;

        // Later Dokan callbacks for this open read the handle back from info.Context.
        info.Context = handle;

        return DokanResult.Success;
    }
}
