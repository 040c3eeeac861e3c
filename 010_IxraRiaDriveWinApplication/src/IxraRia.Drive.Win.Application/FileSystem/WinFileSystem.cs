/*
 * Exposes a file tree to Windows as a Dokan drive by implementing each Dokan callback on top of a
 * file tree, a handle manager, a set of handler objects and sync services. Each callback follows
 * the same path: it checks the instance is not disposed, logs the request, takes FileLocker write
 * locks where the change needs them, hands the work to a handler, and passes the resulting
 * NTSTATUS through WrapResult, which sets the log level from the outcome. Any exception is caught
 * in the callback and turned into a status, so none reaches Dokan. CreateFile and the directory
 * listings first require the requesting Windows user to be the user this process runs as. Mounted
 * builds the root and starts the version store maintenance and sync services in a fixed order, and
 * Unmounted stops them and clears open handles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using DokanNet;
using IxraRia.Application.Exceptions;
using IxraRia.Common.Diagnostics;
using IxraRia.Common.Diagnostics.Metrics;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Versions;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Win.Application.FileSystem.Diagnostics;
using IxraRia.Drive.Win.Application.FileSystem.Extensions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.FileSystem;

/// <summary>
/// The primary constructor parameters are stored in get-only properties and are never replaced
/// afterwards. Mutable state shared between callbacks lives in concurrent dictionaries or sits
/// behind FileLocker locks.
/// </summary>
public class WinFileSystem(
    IFileTree fileTree,
    FileLocker fileLocker,
    INodeFactory nodeFactory,
    IHandleManager handleManager,
    IIncomeSyncService incomeSyncService,
    IOutcomeSyncService outcomeSyncService,
    HandlersFileReadWrite handlersFileReadWrite,
    HandlersTreeReadWrite handlersTreeReadWrite,
    HandlerOpenFile handlerOpenFile,
    HandlerCleanup handlerCleanup,
    IProcessInfoResolver processInfoResolver,
    IOperationMetrics operationMetrics,
    IVersionStoreMaintenanceService versionStoreMaintenance,
    IDirectoryResyncScheduler directoryResyncScheduler) : IDokanOperations, IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IProcessInfoResolver _processInfoResolver = processInfoResolver;
    private readonly IOperationMetrics _operationMetrics = operationMetrics;
    /// <summary>
    /// Caches SID string to display name for DescribeUser, so each SID is translated at most once
    /// per instance in the normal case. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _userNamesBySid = new();
    /// <summary>
    /// Records requestor SIDs that have already been denied, so each foreign user produces one Warn
    /// and later denials log only at Debug. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _deniedRequestorSids = new();
    /// <summary>
    /// Captured once at construction. On a non-Windows platform it is null, and
    /// IsRequestorAuthorized then denies every request.
    /// </summary>
    private readonly WindowsIdentity? _currentIdentity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
    /// <summary>
    /// Set only by Dispose. ThrowIfDisposed reads it at the start of each callback and again after
    /// a FileLocker lock is acquired.
    /// </summary>
    private bool _disposed;
    private IFileTree FileTree { get; } = fileTree;
    private INodeFactory NodeFactory { get; } = nodeFactory;
    private IHandleManager HandleManager { get; } = handleManager;
    private IIncomeSyncService IncomeSync { get; } = incomeSyncService;
    private IOutcomeSyncService OutcomeSync { get; } = outcomeSyncService;
    private IVersionStoreMaintenanceService VersionStoreMaintenance { get; } = versionStoreMaintenance;
    private IDirectoryResyncScheduler DirectoryResync { get; } = directoryResyncScheduler;
    private FileLocker FileLocker { get; } = fileLocker;
    private HandlersFileReadWrite HandlersAccess { get; } = handlersFileReadWrite;
    private HandlersTreeReadWrite TreeReadWrite { get; } = handlersTreeReadWrite;
    private HandlerOpenFile HandlerOpenCreate { get; } = handlerOpenFile;
    private HandlerCleanup HandlerCleanup { get; } = handlerCleanup;


    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode,
        FileOptions options,
        FileAttributes attributes, IDokanFileInfo info)
    {
        // The scope is opened outside the try so the catch can still complete it. The using
        // disposes it on every return path.
        using var operation = _operationMetrics.BeginOperation("drive.file_open");
        operation.MarkCacheHit();

        try
        {
            ThrowIfDisposed();

            // Names ending in ".~status" get FileNotFound and are dropped from the drive.file_open
            // metric, so they never count as opens.
            if (IsStatusRequest(fileName))
            {
                operation.Discard();
                return WrapResult(DokanResult.FileNotFound, info, fileName);
            }

            // A denied request still completes the metric scope, so denials show up in the metric
            // with an AccessDenied result.
            if (!IsRequestorAuthorized(fileName, info, nameof(CreateFile)))
                return CompleteOperation(operation, DokanResult.AccessDenied);

            // Modes that create or change content are logged at Debug level. Plain opens of
            // existing entries are logged only at Trace level.
            if (mode is FileMode.CreateNew or FileMode.Create or FileMode.Truncate or FileMode.Append)
            {
                LogDebug(nameof(CreateFile), info, fileName,
                    new { mode, access, share, options, attributes },
                    new { info.IsDirectory, info.DeletePending });
            }
            else
            {
                LogTrace(nameof(CreateFile), info, fileName,
                    new { mode, access, share, options, attributes },
                    new { info.IsDirectory, info.DeletePending });
            }


            // Create requests are excluded from the drive.file_open metric, but the open handler
            // still runs for them below.
            if (mode is FileMode.CreateNew or FileMode.Create)
                operation.Discard();

            // The open handler does the real work of opening or creating the entry and receives
            // the Dokan arguments unchanged.
            var statusCreate =
                HandlerOpenCreate.Handle(
                    NormalizePath(fileName),
                    access,
                    share,
                    mode,
                    options,
                    attributes,
                    info);
            // info.IsDirectory is read after the handler returns, so directory opens are also
            // excluded from the metric.
            if (info.IsDirectory)
                operation.Discard();

            // The status is logged together with the open parameters so a failing open can be
            // matched to the request that caused it.
            return CompleteOperation(operation, WrapResult(statusCreate, info, fileName,
                new { access, share, mode, options, attributes }));
        }
        catch (Exception ex)
        {
            // ex.Convert() maps the exception to an NTSTATUS, so Dokan gets a specific failure
            // code rather than a generic error.
            var caller = Caller(info);
            _logger.LogGenericException(ex, "Error in CreateFile", fileName, caller);
            return CompleteOperation(operation, WrapResult(ex.Convert(), info, fileName,
                new { mode, access, share, options, attributes }));
        }
    }

    /// <summary>
    /// When the entry is marked for deletion, the delete happens here at cleanup time, after
    /// HandlerCleanup has run under the path write lock.
    /// </summary>
    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();

            if (IsStatusRequest(fileName))
                return;

            // DeletePending is read once, so the choice of lock, log level and delete all rest on
            // the same value.
            var isDeleting = info.DeletePending;
            if (isDeleting)
            {
                LogDebug(nameof(Cleanup), info, fileName,
                    new { info.IsDirectory, DeletePending = isDeleting });
            }
            else
            {
                LogTrace(nameof(Cleanup), info, fileName,
                    new { info.IsDirectory, DeletePending = isDeleting });
            }

            // The path write lock is taken only when deleting. A using over null is allowed in C#
            // and does nothing, so plain cleanups run without this lock.
            using var scopeFile = isDeleting ? FileLocker.WriteLock(fileName) : null;
            // Checked again because Dispose may have run while this thread waited for the lock.
            ThrowIfDisposed();

            // HandlerCleanup runs for every cleanup and always comes before any delete.
            HandlerCleanup.Handle(NormalizePath(fileName), info);
            if (!isDeleting)
                return;

            // The delete handler is chosen by info.IsDirectory, the same way DeleteFile chooses
            // it.
            if (info.IsDirectory)
                TreeReadWrite.DeleteDirectory.Handle(NormalizePath(fileName), info);
            else
                TreeReadWrite.DeleteDocument.Handle(NormalizePath(fileName), info);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in Cleanup", fileName,
                new { info.IsDirectory, info.DeletePending }, caller,
                callerName: nameof(Cleanup));
            // Clears the context after a failure, so later callbacks for this open find no
            // FileHandle in info.Context.
            info.Context = null;
        }
    }

    /// <summary>
    /// Unregisters the FileHandle stored in info.Context from the handle manager. The context is
    /// cleared whether or not a handle was present.
    /// </summary>
    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            if (IsStatusRequest(fileName))
                return;

            LogTrace(nameof(CloseFile), info, fileName);

            // The lock is taken on the node rather than the path. This serializes the removal with
            // other node-level writers such as SetFileTime and SetFileAttributes.
            if (info.Context is FileHandle handle)
                using (FileLocker.WriteLock(handle.Node))
                {
                    HandleManager.RemoveHandle(handle.Node, handle);
                }

            info.Context = null;
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in CloseFile", fileName, caller);
            info.Context = null;
        }
    }

    /// <summary>
    /// Deletes under the path write lock, and checks disposal again after the lock is acquired, as
    /// Cleanup does.
    /// </summary>
    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(DeleteDirectory), info, fileName);
            using var scopeFile = FileLocker.WriteLock(fileName);
            ThrowIfDisposed();
            var status = TreeReadWrite.DeleteDirectory.Handle(NormalizePath(fileName), info);
            return WrapResult(status, info, fileName);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in DeleteDirectory", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    /// <summary>
    /// Routes to the directory or document delete handler by info.IsDirectory. Both run under the
    /// path write lock.
    /// </summary>
    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(DeleteFile), info, fileName,
                new { info.IsDirectory });

            using var scopeFile = FileLocker.WriteLock(fileName);
            ThrowIfDisposed();

            var status = info.IsDirectory
                ? TreeReadWrite.DeleteDirectory.Handle(NormalizePath(fileName), info)
                : TreeReadWrite.DeleteDocument.Handle(NormalizePath(fileName), info);
            // IsDirectory is passed as the log data, so the result line shows which kind of entry
            // was deleted.
            return WrapResult(status, info, fileName, info.IsDirectory);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in DeleteFile", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName, info.IsDirectory);
        }
    }

    /// <summary>
    /// files is set before the try so the out argument holds an empty list on every early return
    /// and on exceptions.
    /// </summary>
    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = new List<FileInformation>();
        using var operation = _operationMetrics.BeginOperation("drive.directory_listing");
        operation.MarkCacheHit();

        try
        {
            ThrowIfDisposed();
            if (!IsRequestorAuthorized(fileName, info, nameof(FindFiles)))
                return CompleteOperation(operation, DokanResult.AccessDenied);

            LogTrace(nameof(FindFiles), info, fileName);
            // The caller's process id is passed to the listing handler along with the path.
            var status = TreeReadWrite.ListDirectory.FindFiles(NormalizePath(fileName), info.ProcessId, out files);
            // files may come back null from the handler. It is then counted as zero items.
            operation.AddItems(files?.Count ?? 0);
            return CompleteOperation(operation, WrapResult(status, info, fileName, new { files?.Count }));
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.LogGenericException(ex, "Error in FindFiles", fileName, caller);
            return CompleteOperation(operation, WrapResult(ex.Convert(), info, fileName));
        }
    }

    /// <summary>
    /// Same flow as FindFiles, except the Dokan search pattern is handed to the listing handler.
    /// </summary>
    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files,
        IDokanFileInfo info)
    {
        files = new List<FileInformation>();
        using var operation = _operationMetrics.BeginOperation("drive.directory_listing");
        operation.MarkCacheHit();

        try
        {
            ThrowIfDisposed();
            if (!IsRequestorAuthorized(fileName, info, nameof(FindFilesWithPattern)))
                return CompleteOperation(operation, DokanResult.AccessDenied);

            LogTrace(nameof(FindFilesWithPattern), info, fileName, searchPattern);
            var status =
                TreeReadWrite.ListDirectory.FindFiles(NormalizePath(fileName), info.ProcessId, out files, searchPattern);
            operation.AddItems(files?.Count ?? 0);
            return CompleteOperation(operation, WrapResult(status, info, fileName, new { searchPattern, files?.Count }));
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.LogGenericException(ex, "Error in FindFilesWithPattern", fileName, new { searchPattern, caller });
            return CompleteOperation(operation, WrapResult(ex.Convert(), info, fileName, new { searchPattern }));
        }
    }

    /// <summary>
    /// Apart from ".~status" names, which get FileNotFound, every request gets NotImplemented.
    /// WrapResult logs that status only at Trace level.
    /// </summary>
    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        streams = new List<FileInformation>();
        try
        {
            ThrowIfDisposed();
            if (IsStatusRequest(fileName))
                return WrapResult(DokanResult.FileNotFound, info, fileName);

            LogTrace(nameof(FindStreams), info, fileName);
            _logger.Trace("FindStreams not implemented");
            return WrapResult(DokanResult.NotImplemented, info, fileName);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in FindStreams", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    /// <summary>
    /// info.Context is cast with as, so an open without a FileHandle reaches the flush handler as
    /// null.
    /// </summary>
    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            if (IsStatusRequest(fileName))
                return WrapResult(DokanResult.FileNotFound, info, fileName);

            LogDebug(nameof(FlushFileBuffers), info, fileName);
            var status = HandlersAccess.Flush.Handle(NormalizePath(fileName), info.Context as FileHandle);
            return WrapResult(status, info, fileName);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in FlushFileBuffers", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }


    /// <summary>
    /// The outputs are zeroed first so that an exception leaves them at zero. "Volume" is only the
    /// name used in log lines.
    /// </summary>
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
        out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        freeBytesAvailable = 0;
        totalNumberOfBytes = 0;
        totalNumberOfFreeBytes = 0;
        try
        {
            ThrowIfDisposed();
            LogTrace(nameof(GetDiskFreeSpace), info);
            var status = HandlersAccess.VolumeInfo.GetDiskFreeSpace(out freeBytesAvailable, out totalNumberOfBytes,
                out totalNumberOfFreeBytes);
            return WrapResult(status, info, "Volume",
                new { freeBytesAvailable, totalNumberOfBytes, totalNumberOfFreeBytes });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in GetDiskFreeSpace", caller);
            return WrapResult(ex.Convert(), info, "Volume");
        }
    }


    /// <summary>
    /// A default FileInformation is assigned first so the out argument is valid even if the handler
    /// throws.
    /// </summary>
    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        fileInfo = new FileInformation();
        try
        {
            ThrowIfDisposed();
            if (IsStatusRequest(fileName))
                return WrapResult(DokanResult.FileNotFound, info, fileName);

            LogTrace(nameof(GetFileInformation), info, fileName);
            var status = HandlersAccess.GetFileInfo.GetFileInformation(NormalizePath(fileName), out fileInfo, info);
            return WrapResult(status, info, fileName, new { fileInfo.Attributes, fileInfo.Length });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in GetFileInformation", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    /// <summary>
    /// Defaults are assigned before the try so every out argument is set if the handler throws.
    /// </summary>
    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
        out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel = string.Empty;
        features = FileSystemFeatures.None;
        fileSystemName = string.Empty;
        maximumComponentLength = 0;
        try
        {
            ThrowIfDisposed();
            LogTrace(nameof(GetVolumeInformation), info);
            var status = HandlersAccess.VolumeInfo.GetVolumeInformation(out volumeLabel, out features,
                out fileSystemName, out maximumComponentLength);
            return WrapResult(status, info, "Volume",
                new { volumeLabel, features, fileSystemName, maximumComponentLength });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in GetVolumeInformation", caller);
            return WrapResult(ex.Convert(), info, "Volume");
        }
    }

    /// <summary>
    /// The byte-range request goes straight to the lock handler. No FileLocker lock is taken here.
    /// </summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogTrace(nameof(LockFile), info, fileName, offset, length);
            var status = HandlersAccess.Lock.Lock(NormalizePath(fileName), offset, length);
            return WrapResult(status, info, fileName, new { offset, length });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in LockFile", fileName, new { offset, length }, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    /// <summary>
    /// Both paths are passed to the move handler, and replace decides whether an existing target
    /// may be overwritten. No FileLocker lock is taken in this method.
    /// </summary>
    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(MoveFile), info, oldName, newName, replace);
            var status = TreeReadWrite.MoveFile.Handle(NormalizePath(oldName), NormalizePath(newName), replace);
            return WrapResult(status, info, oldName, new { newName, replace });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in MoveFile", oldName, new { newName, replace }, caller);
            return WrapResult(ex.Convert(), info, newName);
        }
    }

    /// <summary>
    /// Bytes actually read, not the buffer size, are added to the metric. For example, a 4096-byte
    /// buffer at the end of a 100-byte file adds whatever the handler reports in bytesRead.
    /// </summary>
    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        bytesRead = 0;
        using var operation = _operationMetrics.BeginOperation("drive.file_read");
        operation.MarkCacheHit();
        try
        {
            ThrowIfDisposed();
            LogTrace(nameof(ReadFile), info, fileName, offset, buffer.Length);
            var status = HandlersAccess.ReadDocument.Handle(NormalizePath(fileName), buffer, out bytesRead, offset,
                info.Context as FileHandle);
            operation.AddBytes(bytesRead);
            return CompleteOperation(operation, WrapResult(status, info, fileName, new { bytesRead, offset }));
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in ReadFile", fileName, caller);
            // Exceptions here map to the generic Error status rather than going through
            // ex.Convert().
            return CompleteOperation(operation,
                WrapResult(DokanResult.Error, info, fileName, new { offset, buffer.Length }));
        }
    }

    /// <summary>
    /// A write needs a FileHandle in info.Context. A handle that is not writeable gets
    /// AccessDenied, and an open with no handle gets InvalidHandle.
    /// </summary>
    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        bytesWritten = 0;
        try
        {
            ThrowIfDisposed();

            LogDebug(nameof(WriteFile), info, fileName, offset, buffer.Length);
            if (info.Context is FileHandle handle)
            {
                if (!handle.IsWriteable)
                    return WrapResult(DokanResult.AccessDenied, info, fileName);

                var status = HandlersAccess.WriteFile.Handle(NormalizePath(fileName), offset, buffer, out bytesWritten,
                    handle);

                return WrapResult(status, info, fileName, new { bytesWritten, offset });
            }

            return WrapResult(DokanResult.InvalidHandle, info, fileName);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in WriteFile", fileName, offset, buffer.Length, caller);
            return WrapResult(DokanResult.Error, info, fileName, new { offset, buffer.Length });
        }
    }

    /// <summary>
    /// Forwards to SetEndOfFile, so an allocation request sets the file length itself. For example,
    /// SetAllocationSize(f, 4096) becomes SetEndOfFile(f, 4096), and the result is logged twice:
    /// once under "SetEndOfFile" and once under "SetAllocationSize".
    /// </summary>
    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(SetAllocationSize), info, fileName, length);
            var status = SetEndOfFile(fileName, length, info);
            return WrapResult(status, info, fileName, new { length });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in SetAllocationSize", fileName, caller);
            return WrapResult(DokanResult.Error, info, fileName, new { length });
        }
    }

    /// <summary>
    /// The new length goes to the handler together with the open's FileHandle, or null if the
    /// context holds none.
    /// </summary>
    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(SetEndOfFile), info, fileName, length);
            var status = HandlersAccess.SetEndOfFile.Handle(NormalizePath(fileName), length,
                info.Context as FileHandle);
            return WrapResult(status, info, fileName, new { length });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in SetEndOfFile", fileName, caller);
            return WrapResult(DokanResult.Error, info, fileName, new { length });
        }
    }

    /// <summary>
    /// Takes the path write lock first and then the node write lock. Other changes that need both
    /// should take them in the same order.
    /// </summary>
    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(SetFileAttributes), info, fileName, attributes);
            using var scopeFile = FileLocker.WriteLock(fileName);
            ThrowIfDisposed();
            var path = NormalizePath(fileName);

            if (!FileTree.TryGetNode(path, out var fileNode))
                return WrapResult(DokanResult.FileNotFound, info, fileName);

            using var scopeFileNode = FileLocker.WriteLock(fileNode);
            // Attributes that this method refuses to set. If any one of them is present, the whole
            // request gets NotImplemented and the node is left unchanged.
            FileAttributes[] onlySetByDot =
            [
                FileAttributes.Directory, FileAttributes.Device, FileAttributes.Temporary,
                FileAttributes.SparseFile,
                FileAttributes.ReparsePoint, FileAttributes.Compressed, FileAttributes.NotContentIndexed,
                FileAttributes.Encrypted,
                FileAttributes.IntegrityStream, FileAttributes.NoScrubData
            ];

            // None passes this check and is stored as is further down.
            if (attributes != FileAttributes.None && onlySetByDot.Any(f => attributes.HasFlag(f)))
                return WrapResult(DokanResult.NotImplemented, info, fileName, attributes);

            // Normal is meaningful only on its own. For example, Normal | ReadOnly becomes
            // ReadOnly, while Normal by itself is kept. XOR clears the flag here because the flag
            // is known to be set.
            if (attributes.HasFlag(FileAttributes.Normal) && attributes != FileAttributes.Normal)
                attributes ^= FileAttributes.Normal; // exclude FileAttributes.Normal when combined with others


            fileNode.SetAttributes(attributes);

            return attributes == FileAttributes.None
                ? WrapResult(DokanResult.Success, info, fileName, attributes)
                : WrapResult(DokanResult.Success, info, fileName, attributes);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in SetFileAttributes", fileName, caller);
            // The log shows the attributes value as it stood when the exception happened, which
            // may already have Normal removed.
            return WrapResult(DokanResult.Error, info, fileName, attributes);
        }
    }

    /// <summary>
    /// Builds a new descriptor on every call from info.IsDirectory and the current user. Nothing is
    /// read from the file tree.
    /// </summary>
    public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security,
        AccessControlSections sections, IDokanFileInfo info)
    {
        security = null;
        try
        {
            ThrowIfDisposed();
            LogTrace(nameof(GetFileSecurity), info, fileName, sections);

            // Determine if this is a directory
            bool isDirectory = info.IsDirectory;

            // Create security descriptor
            security = isDirectory
                ? new DirectorySecurity()
                : new FileSecurity();

            // Get current windows identity
            var windowsIdentity = WindowsIdentity.GetCurrent();

            // Without a user, return the empty descriptor
            if (windowsIdentity.User == null)
            {
                // With no user SID, the empty descriptor is returned directly without passing
                // through WrapResult, so no result line is logged.
                return DokanResult.Success;
            }

            // Well-known SIDs are built with a null domain, which is enough for these local and
            // world SIDs.
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            // Set the owner to the current user
            security.SetOwner(windowsIdentity.User);
            // The owner is the current user and the group is BUILTIN\Administrators.
            security.SetGroup(administratorsSid);

            // Add access rules
            if (isDirectory)
            {
                // In FileSystemRights, ListDirectory and CreateFiles have the same values as
                // ReadData and WriteData, so Everyone can read, write, traverse and delete
                // children. Everyone does not get ChangePermissions or TakeOwnership on
                // directories.
                var readWriteExecuteRights = FileSystemRights.ListDirectory |
                                             FileSystemRights.CreateFiles |
                                             FileSystemRights.AppendData |
                                             FileSystemRights.ReadExtendedAttributes |
                                             FileSystemRights.WriteExtendedAttributes |
                                             FileSystemRights.ExecuteFile |
                                             FileSystemRights.DeleteSubdirectoriesAndFiles |
                                             FileSystemRights.ReadAttributes |
                                             FileSystemRights.WriteAttributes |
                                             FileSystemRights.Delete |
                                             FileSystemRights.ReadPermissions |
                                             FileSystemRights.Synchronize;

                // For directories, include inheritance
                security.AddAccessRule(new FileSystemAccessRule(
                    systemSid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // LocalService gets full control, inherited by child folders and files.
                var localServiceRule = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                security.AddAccessRule(new FileSystemAccessRule(
                    localServiceRule,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // NetworkService gets the same inherited full control as LocalService.
                var networkServiceRule = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                security.AddAccessRule(new FileSystemAccessRule(
                    networkServiceRule,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // Limited rights for everyone
                security.AddAccessRule(new FileSystemAccessRule(
                    everyoneSid,
                    readWriteExecuteRights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                // Add explicit rule for the current user to ensure they have full control
                security.AddAccessRule(new FileSystemAccessRule(
                    windowsIdentity.User,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            else
            {
                // The file set differs from the directory set: it grants ChangePermissions and
                // drops DeleteSubdirectoriesAndFiles.
                var readWriteExecuteRights = FileSystemRights.ListDirectory |
                                             FileSystemRights.CreateFiles |
                                             FileSystemRights.AppendData |
                                             FileSystemRights.ReadExtendedAttributes |
                                             FileSystemRights.WriteExtendedAttributes |
                                             FileSystemRights.ExecuteFile |
                                             FileSystemRights.ReadAttributes |
                                             FileSystemRights.WriteAttributes |
                                             FileSystemRights.Delete |
                                             FileSystemRights.ReadPermissions |
                                             FileSystemRights.ChangePermissions |
                                             FileSystemRights.Synchronize;

                // For files, no inheritance flags
                security.AddAccessRule(new FileSystemAccessRule(
                    systemSid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // On files these rules have no inheritance flags, since files have no children.
                var localServiceRule = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                security.AddAccessRule(new FileSystemAccessRule(
                    localServiceRule,
                    FileSystemRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // NetworkService gets full control on the file, the same as LocalService.
                var networkServiceRule = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                security.AddAccessRule(new FileSystemAccessRule(
                    networkServiceRule,
                    FileSystemRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // Limited rights for everyone
                security.AddAccessRule(new FileSystemAccessRule(
                    everyoneSid,
                    readWriteExecuteRights,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                // Add explicit rule for the current user to ensure they have full control
                security.AddAccessRule(new FileSystemAccessRule(
                    windowsIdentity.User,
                    FileSystemRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            // Leaves the DACL unprotected, so rules inherited from a parent are allowed to apply.
            // The second argument is ignored when the first is false.
            security.SetAccessRuleProtection(false, false);
            return WrapResult(DokanResult.Success, info, fileName, new { isDirectory, sections });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in GetFileSecurity", fileName, caller);
            return WrapResult(DokanResult.Error, info, fileName);
        }
    }

    /// <summary>
    /// Replaces the node's whole security object with the one given. sections only appears in log
    /// lines.
    /// </summary>
    public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security,
        AccessControlSections sections, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(SetFileSecurity), info, fileName, sections);
            using var scopeFile = FileLocker.WriteLock(fileName);
            ThrowIfDisposed();
            var normalizedPath = NormalizePath(fileName);

            if (!FileTree.TryGetNode(normalizedPath, out var fileNode))
                return WrapResult(DokanResult.FileNotFound, info, fileName);

            // The security is stored on the Windows-specific view of the node.
            fileNode.AsWinNode().Security = security;

            return WrapResult(DokanResult.Success, info, fileName, new { sections });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in SetFileSecurity", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    /// <summary>
    /// Only the times that were supplied are written, and a null argument leaves that time
    /// unchanged. The node write lock makes the three writes one step with respect to other node
    /// lockers.
    /// </summary>
    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime,
        DateTime? lastWriteTime,
        IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(SetFileTime), info, fileName,
                new { creationTime, lastAccessTime, lastWriteTime });
            ThrowIfDisposed();
            if (!FileTree.TryGetNode(fileName, out var fileNode))
                return WrapResult(DokanResult.FileNotFound, info, fileName);

            using (FileLocker.WriteLock(fileNode))
            {
                if (creationTime.HasValue)
                    fileNode.CreationTime = creationTime.Value;

                if (lastAccessTime.HasValue)
                    fileNode.LastAccessTime = lastAccessTime.Value;

                if (lastWriteTime.HasValue)
                    fileNode.LastWriteTime = lastWriteTime.Value;
            }

            return WrapResult(DokanResult.Success, info, fileName,
                new { creationTime, lastAccessTime, lastWriteTime });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in SetFileTime", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogTrace(nameof(UnlockFile), info, fileName, offset, length);
            var status = HandlersAccess.Lock.Unlock(NormalizePath(fileName), offset, length);
            return WrapResult(status, info, fileName, new { offset, length });
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in UnlockFile", fileName, caller);
            return WrapResult(ex.Convert(), info, fileName);
        }
    }

    /// <summary>
    /// The order matters. The root node must be in the tree before maintenance and sync start, and
    /// RunSyncWithinDokanTimeout blocks this callback until the root has been created.
    /// </summary>
    public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(Mounted), info, mountPoint);
            var root = NodeFactory.CreateRoot().RunSyncWithinDokanTimeout();
            FileTree.AddOrUpdate(root);
            // Seal everything durable before the sync services run.
            VersionStoreMaintenance.SweepInterruptedWrites();
            VersionStoreMaintenance.CompletePendingSeals();
            // Inbound sync is started before the directory resync scheduler.
            IncomeSync.Run();
            DirectoryResync.Start();
            // The startup maintenance pass is chained after the outbound sync task. ContinueWith
            // without options runs it whether that task succeeds or faults. TaskScheduler.Default
            // keeps the continuation off any ambient scheduler, and the task is discarded, so
            // Mounted does not wait for it.
            _ = OutcomeSync.Run().ContinueWith(_ => VersionStoreMaintenance.RunStartupPass(), TaskScheduler.Default);
            // Periodic maintenance starts right away and does not wait for the startup pass.
            VersionStoreMaintenance.StartPeriodic();
            return WrapResult(DokanResult.Success, info, mountPoint);
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in Mounted", mountPoint, caller);
            // On failure "Drive" is logged as the name and the mount point as data.
            return WrapResult(DokanResult.Error, info, nameof(Drive), mountPoint);
        }
    }

    /// <summary>
    /// Stops version maintenance and the directory resync scheduler, then releases every handle the
    /// handle manager still holds.
    /// </summary>
    public NtStatus Unmounted(IDokanFileInfo info)
    {
        try
        {
            ThrowIfDisposed();
            LogDebug(nameof(Unmounted), info);
            VersionStoreMaintenance.Stop();
            DirectoryResync.Stop();
            HandleManager.CleanupAllHandles();
            return WrapResult(DokanResult.Success, info, nameof(Drive));
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, "Error in Unmounted", caller);
            return WrapResult(DokanResult.Error, info, nameof(Drive));
        }
    }

    /// <summary>
    /// Releases the handle manager and marks the filesystem disposed.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed)
            return;

        try
        {
            try
            {
                (HandleManager as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                // A failure while disposing the handle manager is logged rather than thrown, and
                // the finally still marks the instance disposed.
                _logger.Error(ex, "Error disposing handle manager");
            }
        }
        finally
        {
            _disposed = true;
        }
    }

    /// <summary>
    /// Returns the path unchanged, so handlers see exactly the string Dokan passed.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path;
    }

    /// <summary>
    /// Thin per-callback wrapper around <see cref="OperationMetricScope.SetResult"/> — takes
    /// the already-captured NTSTATUS and generates its diagnostic string lazily (only when the
    /// metrics are enabled).
    /// </summary>
    private static NtStatus CompleteOperation(OperationMetricScope operation, NtStatus status)
    {
        // The status string is produced only when metrics are enabled, so disabled scopes do no
        // formatting.
        if (operation.IsEnabled)
            operation.SetResult(status.ToString());
        return status;
    }

    /// <summary>
    /// Builds the operation label for log lines, for example "CreateFile, " followed by the
    /// caller's text when a process id is present.
    /// </summary>
    private string FormatOperation(string operation, IDokanFileInfo info)
    {
        // Internal cleanup callbacks can have no caller identity.
        if (info.ProcessId == 0)
            return operation;

        return $"{operation}, {Caller(info)}";
    }

    /// <summary>
    /// Resolves the process name on every call, so callers build it only when a log line will
    /// actually be written.
    /// </summary>
    private DokanCaller Caller(IDokanFileInfo info)
    {
        return new DokanCaller(info.ProcessId, _processInfoResolver.GetProcessName(info.ProcessId));
    }

    /// <summary>
    /// Writes a trace line only when tracing is enabled.
    /// </summary>
    private void LogTrace(string operation, IDokanFileInfo info, params object[] args)
    {
        // Returning early skips FormatOperation and its process-name lookup when tracing is off.
        if (!_logger.IsTraceEnabled)
            return;

        _logger.Trace(FormatOperation(operation, info), args);
    }

    /// <summary>
    /// Writes a debug line only when debug logging is enabled.
    /// </summary>
    private void LogDebug(string operation, IDokanFileInfo info,
        object? var1 = default, object? var2 = default, object? var3 = default,
        object? var4 = default,
        [CallerArgumentExpression(nameof(var1))]
        string? var1Name = null,
        [CallerArgumentExpression(nameof(var2))]
        string? var2Name = null,
        [CallerArgumentExpression(nameof(var3))]
        string? var3Name = null,
        [CallerArgumentExpression(nameof(var4))]
        string? var4Name = null,
        [CallerMemberName] string? callerName = "")
    {
        // CallerArgumentExpression records the text of each argument as its name. For example,
        // LogDebug(nameof(MoveFile), info, oldName, newName, replace) logs the names "oldName",
        // "newName" and "replace" next to their values.
        if (!_logger.IsDebugEnabled)
            return;

        _logger.Debug(FormatOperation(operation, info), var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name,
            callerName);
    }

    /// <summary>
    /// Allows a request only when the requesting user's SID equals this process's user SID. A
    /// missing identity, a missing requestor SID, a different SID or any exception all result in
    /// denial.
    /// </summary>
    private bool IsRequestorAuthorized(string fileName, IDokanFileInfo info, string operation)
    {
        try
        {
            if (_currentIdentity?.User == null)
            {
                _logger.Debug("Access denied: current identity is not available",
                    new { operation, fileName });
                return false;
            }

            var requestorSid = FindRequestorUserSid(info, fileName, operation);
            if (requestorSid == null)
            {
                _logger.Debug("Access denied: no requestor identity available",
                    new { operation, fileName, Caller = Caller(info) });
                return false;
            }

            // SecurityIdentifier overloads == to compare SID values, not references.
            if (requestorSid == _currentIdentity.User)
                return true;

            var operationInfo = new
            {
                operation,
                fileName,
                Caller = Caller(info),
                RequestorSid = requestorSid.Value,
                AllowedSid = _currentIdentity.User.Value
            };

            var deniedMessage = $"Access denied for different Windows user: {DescribeUser(requestorSid)}. " +
                                $"Allowed user: {_currentIdentity.Name}";

            // TryAdd succeeds only the first time a SID is seen, so that first denial is the one
            // logged at Warn.
            if (_deniedRequestorSids.TryAdd(requestorSid.Value, true))
                _logger.Warn(deniedMessage, operationInfo);
            else
                _logger.Debug(deniedMessage, operationInfo);

            return false;
        }
        catch (Exception ex)
        {
            var caller = Caller(info);
            _logger.Error(ex, $"Failed to evaluate requestor identity for {operation}", fileName, caller);
            return false;
        }
    }

    /// <summary>
    /// Returns the user SID of whoever triggered this callback, preferring the requestor token
    /// the callback carries and falling back to the calling process.
    /// </summary>
    private SecurityIdentifier? FindRequestorUserSid(IDokanFileInfo info, string fileName, string operation)
    {
        try
        {
            // The requestor identity comes from the callback and is disposed after its SID is
            // read. Only ArgumentException is caught here; any other exception propagates to
            // IsRequestorAuthorized, which denies the request.
            using var requestorToken = info.GetRequestor();
            if (requestorToken.User != null)
                return requestorToken.User;
        }
        catch (ArgumentException)
        {
            // No requestor token on this callback.
            _logger.Trace("No requestor token on the callback, resolving the user by the calling process",
                new { operation, fileName, info.ProcessId });
        }

        // Falls back to the SID of the token of the process that made the callback.
        return TryGetProcessUser(info.ProcessId, out var sid) ? sid : null;
    }

    /// <summary>
    /// The factory is static and receives the SID as an argument, so it captures nothing. If the
    /// SID cannot be mapped to an account name, the SID string itself is cached and shown. Two
    /// threads may both run the factory for the same SID, but only one result is kept.
    /// </summary>
    private string DescribeUser(SecurityIdentifier userSid) => _userNamesBySid.GetOrAdd(userSid.Value, static (_, sid) =>
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return sid.Value;
        }
    }, userSid);

    /// <summary>
    /// Opens the process, then its token, then reads the token user. Each failure logs a Warn with
    /// the Win32 error code and returns false. A process id of zero or less returns false without
    /// logging.
    /// </summary>
    private bool TryGetProcessUser(int processId, out SecurityIdentifier? userSid)
    {
        userSid = null;
        if (processId <= 0)
            return false;

        if (!Utils.Win32ProcessToken.TryOpenProcess(processId, out var processHandle, out var errorCode))
        {
            _logger.Warn("OpenProcess failed", new { processId, errorCode });
            return false;
        }

        // The using blocks close the token handle before the process handle.
        using (processHandle)
        {
            if (!Utils.Win32ProcessToken.TryOpenProcessToken(processHandle, out var tokenHandle, out errorCode))
            {
                _logger.Warn("OpenProcessToken failed", new { processId, errorCode });
                return false;
            }

            using (tokenHandle)
            {
                if (!Utils.Win32ProcessToken.TryGetTokenUserSid(tokenHandle, out userSid, out errorCode))
                {
                    _logger.Warn("GetTokenInformation(TokenUser) failed", new { processId, errorCode });
                    return false;
                }
            }
        }

        return userSid != null;
    }

    private NtStatus WrapResult(NtStatus result, IDokanFileInfo info, string fileName, object? data = default,
        [CallerMemberName] string? callback = null)
    {
        // Names ending in ".~status" always get FileNotFound, whatever the handler returned, and
        // nothing is logged for them.
        if (fileName.EndsWith(".~status"))
            return DokanResult.FileNotFound;

        // Success, NotImplemented and FileNotFound are routine and logged only at Trace.
        // SharingViolation is logged at Debug, and every other status is logged at Warn regardless
        // of log settings. The caller is resolved only when a line is actually written.
        if (result == DokanResult.Success || result == DokanResult.NotImplemented ||
            result == DokanResult.FileNotFound)
        {
            if (_logger.IsTraceEnabled)
            {
                var caller = Caller(info);
                _logger.Trace($"Operation '{callback ?? "<unknown>"}' ended with {result}.", fileName, data,
                    caller);
            }
        }
        else if (result == DokanResult.SharingViolation)
        {
            if (_logger.IsDebugEnabled)
            {
                var caller = Caller(info);
                _logger.Debug($"Operation '{callback ?? "<unknown>"}' ended with {result}.", fileName, data,
                    caller);
            }
        }
        else
        {
            var caller = Caller(info);
            _logger.Warn($"Operation '{callback ?? "<unknown>"}' ended with {result}.", fileName, data, caller);
        }

        return result;
    }

    private bool IsStatusRequest(string fileName)
    {
        // The match ignores case, so "X.~STATUS" is treated the same as "x.~status".
        return fileName.EndsWith(".~status", StringComparison.OrdinalIgnoreCase);
    }

    private void ThrowIfDisposed()
    {
        if (!_disposed)
            return;

        // The stack trace of the late call is logged before throwing. Each callback's catch then
        // turns the ObjectDisposedException into a status.
        var st = new StackTrace();
        var callStack = st.ToString();
        _logger.Error("Attempt to use WinFileSystem after it has been disposed", callStack);
        throw new ObjectDisposedException(nameof(WinFileSystem));
    }
}
