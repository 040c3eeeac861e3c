/*
 * Resizes a document to a new length. It rejects read-only documents and stages the content
 * through the diff staging service when the document still needs its content retrieved. It then
 * sets the length under the document's write lock. A failed staging returns AccessDenied, and a
 * TimeoutException returns an I/O timeout status.
 */
using DokanNet;

using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Win.Application.FileSystem.Staging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerSetEndOfFile(IFileTree fileTree, FileLocker locker, IDiffStagingService diffStaging) : FileOperationHandlerBase(fileTree)
{
    private const NtStatus IoTimeout = (NtStatus)0xC00000B5;

    private FileLocker _locker { get; } = locker;
    private IDiffStagingService _diffStaging { get; } = diffStaging;

    public virtual NtStatus Handle(string normalizedPath, long length, FileHandle fileHandle)
    {
        try
        {
            if (!TryResolveDocument(normalizedPath, fileHandle, out var documentNode))
            {
                Logger.Info("File not found for resizing", normalizedPath);
                return DokanResult.FileNotFound;
            }

            // Checked before staging, so a read-only document never triggers content staging.
            if (documentNode.IsReadonly)
            {
                Logger.Info("Cannot resize readonly file", normalizedPath);
                return OperationStatuses.AccessDenied;
            }

            try
            {
                // Staging runs only for documents that still need their content retrieved, and
                // before the write lock is taken, so the lock is not held while it runs. A false
                // result stops the resize.
                if (documentNode.NeedsRetrieveContent() && !_diffStaging.TryStage(documentNode, fileHandle))
                {
                    Logger.Warn("Cannot resize, the document's content is not local", normalizedPath);
                    return OperationStatuses.AccessDenied;
                }

                using var writeLock = _locker.WriteLock(documentNode);

                // Runs under the write lock, so it does not interleave with writes, flushes or
                // cleanup that lock the same document through FileLocker.
                documentNode.Resize(length);

                Logger.Debug("File resized successfully", normalizedPath, length);

                return DokanResult.Success;
            }
            catch (TimeoutException timeoutException)
            {
                Logger.Warn(timeoutException, "Resize gave up waiting for content", normalizedPath, length);
                // A TimeoutException thrown inside the inner try maps to the I/O timeout status
                // instead of AccessDenied.
                return IoTimeout;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error resizing file", normalizedPath, length);
                return OperationStatuses.AccessDenied;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in HandlerSetEndOfFile", length, normalizedPath);
            // Reached only when resolving the document or reading IsReadonly throws.
            return ExceptionToStatus.Convert(ex);
        }
    }
}
