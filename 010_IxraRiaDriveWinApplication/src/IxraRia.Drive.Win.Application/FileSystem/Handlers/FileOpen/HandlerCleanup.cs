/*
 * Handles the Dokan cleanup callback when a file handle closes, and decides whether the close
 * deletes the document, flushes staged content or re-sends an unpublished change. Seal preparation
 * runs before the per-document write lock is taken. Its failures are only logged, so the flush
 * still goes ahead. Inside the lock, the last-handle check chooses between deletion and flushing.
 * The finally blocks release the staging handle on the last close and unregister the handle, even
 * when the try returns early. Any exception is logged and clears the Dokan context.
 */
using DokanNet;

using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Win.Application.FileSystem.Staging;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen;

public class HandlerCleanup(
    IFileTree fileTree,
    IOutcomeSyncService outcomeSync,
    IHandleManager handleManager,
    FileLocker locker,
    IDiffStagingService diffStaging) : FileOperationHandlerBase(fileTree)
{
    private IOutcomeSyncService OutcomeSync { get; } = outcomeSync;
    private IHandleManager HandleManager { get; } = handleManager;
    private FileLocker Locker { get; } = locker;
    private IDiffStagingService DiffStaging { get; } = diffStaging;

    public virtual void Handle(string path, IDokanFileInfo info)
    {
        // Directories carry no file handle state, so cleanup has nothing to do for them.
        if (info.IsDirectory) return;

        var handle = info.Context as FileHandle;

        try
        {
            if (handle == null)
            {
                Logger.Warn("Cleanup invoked without a FileHandle context", path);
                return;
            }

            if (!TryResolveDocument(path, handle, out var documentNode))
            {
                Logger.Warn("Cleanup: the handle is not on a document", path);
                // The handle is still unregistered from its node, so a handle on a non-document
                // doesn't stay in the handle manager.
                HandleManager.RemoveHandle(handle.Node!, handle);
                return;
            }

            // Sealing is skipped when a delete is pending.
            if (!info.DeletePending)
            {
                try
                {
                    DiffStaging.TryPrepareSeal(documentNode);
                }
                catch (OperationCanceledException)
                {
                    Logger.Info("The seal preparation was cancelled, flushing without it", path);
                }
                catch (Exception prepareException)
                {
                    Logger.Warn(prepareException, "Could not prepare the seal, flushing without it", path);
                }
            }

            using (Locker.WriteLock(documentNode))
            {
                // The result is captured once, so the delete decision and the staging release in
                // the finally block use the same answer.
                var isLastHandle = HandleManager.IsLastHandle(info);
                try
                {
                    // Deletion happens only on the last handle; an earlier handle with a pending
                    // delete falls through to the flush path.
                    if (info.DeletePending && isLastHandle)
                    {
                        FileTree.RemoveDocument(documentNode.Path, TrashReason.DeletedLocally);
                        documentNode.LocalChanges |= ChangeTypes.Deleted;
                        OutcomeSync.SendToSync(documentNode, ChangeTypes.Deleted);
                        return;
                    }

                    if (documentNode.HasStagedContent)
                    {
                        // A null fingerprint skips repinning and sync; in either case the method
                        // returns without checking for unpublished changes.
                        var repinnedFingerprint = documentNode.Flush();
                        if (repinnedFingerprint != null)
                        {
                            HandleManager.RepinNode(documentNode, repinnedFingerprint);
                            documentNode.LocalChanges |= ChangeTypes.Content;
                            OutcomeSync.SendToSync(documentNode, ChangeTypes.Content);
                        }

                        return;
                    }

                    // Without staged content, a sync is sent only if an earlier content change is
                    // still unpublished.
                    if (!OutcomeSync.HasUnpublishedContentChange(documentNode))
                        return;

                    OutcomeSync.SendToSync(documentNode, ChangeTypes.Content);
                }
                finally
                {
                    try
                    {
                        if (isLastHandle) documentNode.ReleaseStagingHandle();
                    }
                    finally
                    {
                        HandleManager.RemoveHandle(documentNode, handle);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Error in cleanup");
            // Clearing the context drops this file info's reference to the handle after a failure.
            info.Context = null;
        }
    }
}
