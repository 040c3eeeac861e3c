// Stand-in for the Dokan driver (dokan2): it makes the file-system callbacks that the driver makes on a mounted volume,
// each one as WinFileSystem (010) makes it: to the same handler, with the same locks, in the same order.
// Windows-only code cannot run here, and only that is gone around: WinFileSystem itself cannot be constructed on Linux
// (WindowsIdentity.GetCurrent() in a field initializer), and its requestor check (IsRequestorAuthorized: the caller's
// Windows SID against the current user's) has no Windows token to read. The callbacks below are WinFileSystem's bodies
// without that check, its operation metrics and its log lines.
using DokanNet;
using IxraRia.Application.Services;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Versions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.DokanDriver;

public sealed class Driver
{
    private readonly IFileTree _fileTree = Scoped<IFileTree>();
    private readonly FileLocker _fileLocker = Scoped<FileLocker>();
    private readonly INodeFactory _nodeFactory = Scoped<INodeFactory>();
    private readonly IHandleManager _handleManager = Scoped<IHandleManager>();
    private readonly IIncomeSyncService _incomeSync = Scoped<IIncomeSyncService>();
    private readonly IOutcomeSyncService _outcomeSync = Scoped<IOutcomeSyncService>();
    private readonly HandlersFileReadWrite _handlersAccess = Scoped<HandlersFileReadWrite>();
    private readonly HandlersTreeReadWrite _treeReadWrite = Scoped<HandlersTreeReadWrite>();
    private readonly HandlerOpenFile _handlerOpenCreate = Scoped<HandlerOpenFile>();
    private readonly HandlerCleanup _handlerCleanup = Scoped<HandlerCleanup>();
    private readonly IVersionStoreMaintenanceService _versionStoreMaintenance = Scoped<IVersionStoreMaintenanceService>();
    private readonly IDirectoryResyncScheduler _directoryResync = Scoped<IDirectoryResyncScheduler>();

    /// <summary>The session's service, as the Windows head's WinFileSystemFactory receives it.</summary>
    private static T Scoped<T>() where T : class =>
        LoginScope.TryGet<T>(out var service) ? service : throw new InvalidOperationException($"No {typeof(T).Name} in the login scope.");

    public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
    {
        try
        {
            var root = _nodeFactory.CreateRoot().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
            _fileTree.AddOrUpdate(root);
            _versionStoreMaintenance.SweepInterruptedWrites();
            _versionStoreMaintenance.CompletePendingSeals();
            _incomeSync.Run();
            _directoryResync.Start();
            _ = _outcomeSync.Run().ContinueWith(_ => _versionStoreMaintenance.RunStartupPass(), TaskScheduler.Default);
            _versionStoreMaintenance.StartPeriodic();
            return DokanResult.Success;
        }
        catch (Exception)
        {
            return DokanResult.Error;
        }
    }

    public NtStatus Unmounted(IDokanFileInfo info)
    {
        _versionStoreMaintenance.Stop();
        _directoryResync.Stop();
        _handleManager.CleanupAllHandles();
        return DokanResult.Success;
    }

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options,
        FileAttributes attributes, IDokanFileInfo info)
    {
        try
        {
            if (IsStatusRequest(fileName))
                return DokanResult.FileNotFound;

            return _handlerOpenCreate.Handle(fileName, access, share, mode, options, attributes, info);
        }
        catch (Exception ex)
        {
            return ex.Convert();
        }
    }

    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        try
        {
            if (IsStatusRequest(fileName))
                return;

            var isDeleting = info.DeletePending;
            using var scopeFile = isDeleting ? _fileLocker.WriteLock(fileName) : null;

            _handlerCleanup.Handle(fileName, info);
            if (!isDeleting)
                return;

            if (info.IsDirectory)
                _treeReadWrite.DeleteDirectory.Handle(fileName, info);
            else
                _treeReadWrite.DeleteDocument.Handle(fileName, info);
        }
        catch (Exception)
        {
            info.Context = null;
        }
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        try
        {
            if (IsStatusRequest(fileName))
                return;

            if (info.Context is FileHandle handle)
                using (_fileLocker.WriteLock(handle.Node))
                {
                    _handleManager.RemoveHandle(handle.Node, handle);
                }

            info.Context = null;
        }
        catch (Exception)
        {
            info.Context = null;
        }
    }

    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        try
        {
            using var scopeFile = _fileLocker.WriteLock(fileName);
            return _treeReadWrite.DeleteDirectory.Handle(fileName, info);
        }
        catch (Exception ex)
        {
            return ex.Convert();
        }
    }

    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        try
        {
            using var scopeFile = _fileLocker.WriteLock(fileName);
            return info.IsDirectory
                ? _treeReadWrite.DeleteDirectory.Handle(fileName, info)
                : _treeReadWrite.DeleteDocument.Handle(fileName, info);
        }
        catch (Exception ex)
        {
            return ex.Convert();
        }
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = new List<FileInformation>();
        try
        {
            return _treeReadWrite.ListDirectory.FindFiles(fileName, info.ProcessId, out files);
        }
        catch (Exception ex)
        {
            return ex.Convert();
        }
    }

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        fileInfo = new FileInformation();
        try
        {
            if (IsStatusRequest(fileName))
                return DokanResult.FileNotFound;

            return _handlersAccess.GetFileInfo.GetFileInformation(fileName, out fileInfo, info);
        }
        catch (Exception ex)
        {
            return ex.Convert();
        }
    }

    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        try
        {
            return _treeReadWrite.MoveFile.Handle(oldName, newName, replace);
        }
        catch (Exception ex)
        {
            return ex.Convert();
        }
    }

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        bytesRead = 0;
        try
        {
            return _handlersAccess.ReadDocument.Handle(fileName, buffer, out bytesRead, offset, (info.Context as FileHandle)!);
        }
        catch (Exception)
        {
            return DokanResult.Error;
        }
    }

    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        bytesWritten = 0;
        try
        {
            if (info.Context is FileHandle handle)
            {
                if (!handle.IsWriteable)
                    return DokanResult.AccessDenied;

                return _handlersAccess.WriteFile.Handle(fileName, offset, buffer, out bytesWritten, handle);
            }

            return DokanResult.InvalidHandle;
        }
        catch (Exception)
        {
            return DokanResult.Error;
        }
    }

    private static bool IsStatusRequest(string fileName) => fileName.EndsWith(".~status", StringComparison.OrdinalIgnoreCase);
}
