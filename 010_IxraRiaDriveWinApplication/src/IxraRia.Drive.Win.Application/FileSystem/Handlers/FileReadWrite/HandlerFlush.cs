/*
 * Handles a flush request by writing out a document's staged changes while keeping the handle
 * manager's pin current. It resolves the document from the handle or the path and tries to prepare
 * a seal before taking the write lock. It then flushes under the lock and repins the node when the
 * flush returns a fingerprint. Unlike cleanup, nothing is sent to sync here.
 */
using DokanNet;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Win.Application.FileSystem.Staging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerFlush(IFileTree fileTree, FileLocker locker, IHandleManager handleManager, IDiffStagingService diffStaging) : FileOperationHandlerBase(fileTree)
{
    private FileLocker _locker { get; } = locker;
    private IHandleManager _handleManager { get; } = handleManager;
    private IDiffStagingService _diffStaging { get; } = diffStaging;

    public virtual NtStatus Handle(string normalizedPath, FileHandle fileHandle)
    {
        try
        {
            if (!TryResolveDocument(normalizedPath, fileHandle, out var documentNode))
            {
                Logger.Info("File not found for flushing", normalizedPath);
                return DokanResult.FileNotFound;
            }

            try
            {
                // Unlike cleanup, a failure while preparing the seal is not passed over: it falls
                // into the catch below, no flush happens and the caller gets AccessDenied.
                _diffStaging.TryPrepareSeal(documentNode);

                // The seal is prepared before this lock is taken, so the write lock covers only
                // the flush and the repin.
                using var writeLock = _locker.WriteLock(documentNode);

                var repinnedFingerprint = documentNode.Flush();
                if (repinnedFingerprint != null)
                    _handleManager.RepinNode(documentNode, repinnedFingerprint);
                Logger.Debug("File buffers flushed successfully", normalizedPath);
                return DokanResult.Success;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error flushing file buffers", normalizedPath);
                return OperationStatuses.AccessDenied;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in HandlerFlush", normalizedPath);
            // Reached only when resolving the document throws; the exception is mapped to a status
            // code.
            return ExceptionToStatus.Convert(ex);
        }
    }
}
