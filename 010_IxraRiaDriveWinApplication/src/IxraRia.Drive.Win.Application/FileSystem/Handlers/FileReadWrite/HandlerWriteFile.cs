/*
 * Writes a buffer into a document at a given position. After resolving the document and refusing
 * read-only ones, it stages content when the document still needs retrieving. It then writes under
 * the document's write lock and releases the lock through a helper that logs instead of throwing.
 * Timeouts map to the I/O timeout status, and other exceptions map to a converted status.
 */
using DokanNet;

using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Win.Application.FileSystem.Staging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerWriteFile(IFileTree fileTree, FileLocker locker, IDiffStagingService diffStaging) : FileOperationHandlerBase(fileTree)
{
    private const NtStatus IoTimeout = (NtStatus)0xC00000B5;

    private readonly FileLocker _locker = locker;
    private readonly IDiffStagingService _diffStaging = diffStaging;

    public virtual NtStatus Handle(string normalizedPath, long position, byte[] buffer, out int bytesWritten, FileHandle fileHandle)
    {
        // Set first so every early return reports zero bytes written; WriteContent sets the real
        // count.
        bytesWritten = 0;

        // Use the context to get the node directly
        if (!TryResolveDocument(normalizedPath, fileHandle, out var documentNode))
        {
            Logger.Info("File not found for writing", normalizedPath);
            return DokanResult.FileNotFound;
        }

        // Resolution and this check run outside the try, so an exception from them leaves this
        // method instead of becoming a status.
        if (documentNode.IsReadonly)
        {
            Logger.Info("Cannot write to readonly file", normalizedPath);
            return OperationStatuses.AccessDenied;
        }

        try
        {
            // Staging runs before the lock is taken; when it returns false the write is refused.
            if (documentNode.NeedsRetrieveContent() && !_diffStaging.TryStage(documentNode, fileHandle))
            {
                Logger.Warn("Cannot write, the document's content is not local", normalizedPath);
                return OperationStatuses.AccessDenied;
            }

            var writeLock = _locker.WriteLock(documentNode);
            // The lock is released explicitly rather than with using, so a failing release goes
            // through ReleaseLock.
            try
            {
                documentNode.WriteContent(buffer, position, out bytesWritten);
            }
            finally
            {
                ReleaseLock(writeLock, normalizedPath);
            }

            return DokanResult.Success;
        }
        catch (TimeoutException timeoutException)
        {
            Logger.Warn(timeoutException, "Write gave up waiting for content", normalizedPath, position);
            return IoTimeout;
        }
        catch (Exception exception)
        {
            // Exceptions other than timeouts are converted to a status without being logged here.
            return ExceptionToStatus.Convert(exception);
        }
    }

    /// <summary>
    /// Logs and swallows a failed Dispose. When the write threw, its own exception is the one
    /// converted to a status; when the write succeeded, the result stays Success.
    /// </summary>
    private void ReleaseLock(IDisposable writeLock, string normalizedPath)
    {
        try
        {
            writeLock.Dispose();
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Failed to release the write lock after writing", normalizedPath);
        }
    }
}
