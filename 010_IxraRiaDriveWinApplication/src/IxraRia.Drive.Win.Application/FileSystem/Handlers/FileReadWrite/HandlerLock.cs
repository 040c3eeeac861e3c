/*
 * Implements byte-range lock and unlock for documents with one ReaderWriterLockSlim per exact
 * combination of path, offset and length. The locks are kept in a concurrent dictionary for the
 * life of the handler. Lock enters that range's write lock and blocks until the range is free, and
 * Unlock exits it. Both first require the path to name a document.
 */
using System.Collections.Concurrent;

using DokanNet;

using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerLock(IFileTree fileTree) : FileOperationHandlerBase(fileTree)
{
    /// <summary>
    /// Entries are added on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, ReaderWriterLockSlim> _lock = new();

    public virtual NtStatus Lock(string normalizedPath, long offset, long length)
    {
        if (!FileTree.TryGetDocument(normalizedPath, out var documentNode))
        {
            Logger.Info("File not found for locking", normalizedPath);
            return DokanResult.FileNotFound;
        }

        try
        {
            var locker = GetLocker(normalizedPath, offset, length);
            // Blocks the calling thread until no other holder has this exact range. The default
            // lock policy allows no recursion, so a second Lock on the same range from the same
            // thread throws and is reported as AccessDenied.
            locker.EnterWriteLock();
            Logger.Debug("File locked successfully", normalizedPath, offset, length);
            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error locking file", normalizedPath);
            return OperationStatuses.AccessDenied;
        }
    }

    public virtual NtStatus Unlock(string normalizedPath, long offset, long length)
    {
        if (!FileTree.TryGetDocument(normalizedPath, out var documentNode))
        {
            Logger.Info("File not found for unlocking", normalizedPath);
            return DokanResult.FileNotFound;
        }

        try
        {
            var locker = GetLocker(normalizedPath, offset, length);
            // ReaderWriterLockSlim is tied to the thread that entered it, so exiting from another
            // thread, or without a matching Lock, throws and returns AccessDenied.
            locker.ExitWriteLock();
            Logger.Debug("File unlocked successfully", normalizedPath, offset, length);
            return DokanResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error unlocking file", normalizedPath);
            return OperationStatuses.AccessDenied;
        }
    }

    private ReaderWriterLockSlim GetLocker(string normalizedPath, long offset, long length)
    {
        var key = GetKey(normalizedPath, offset, length);
        return _lock.GetOrAdd(key, _ => new ReaderWriterLockSlim());
    }

    /// <summary>
    /// Ranges match only on identical values. For \a.txt with offset 0 and length 100 the key is
    /// \a.txt_offset:0_length:100, so a lock on offset 50 with length 100 uses a separate lock and
    /// does not exclude it.
    /// </summary>
    private string GetKey(string normalizedPath, long offset, long length) => $"{normalizedPath}_offset:{offset}_length:{length}";
}
