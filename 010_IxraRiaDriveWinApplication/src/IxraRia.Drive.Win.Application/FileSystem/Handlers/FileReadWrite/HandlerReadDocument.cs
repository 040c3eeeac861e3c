/*
 * Serves reads of a document by choosing between staged edits, local content and on-demand
 * hydration. A read fully covered by the staged diff is answered from it. A handle with a readable
 * version, or a document whose content needs no retrieval, reads local content. Otherwise the
 * range is hydrated synchronously within Dokan's callback time budget, any returned version is
 * pinned to the handle, and staged edits are laid over the hydrated bytes. The hydration status
 * then decides between success, timeout, access denied or a fallback to local content.
 */
using DokanNet;

using IxraRia.Common.Extensions;

using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Win.Application.FileSystem.Handles;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income.Hydration;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerReadDocument(IFileTree fileTree, IContentHydrationService contentHydration, IHandleManager handleManager) : FileOperationHandlerBase(fileTree)
{
    private const NtStatus IoTimeout = (NtStatus)0xC00000B5;

    private IContentHydrationService _contentHydration { get; } = contentHydration;
    private IHandleManager _handleManager { get; } = handleManager;

    public virtual NtStatus Handle(string normalizedPath, byte[] buffer, out int bytesRead, long offset, FileHandle fileHandle)
    {
        // Set before anything can fail, so early returns report zero bytes.
        bytesRead = 0;

        try
        {
            // A null buffer throws here and is mapped to a status by the outer catch.
            buffer.ThrowIfArgumentNull();

            if (!TryResolveDocument(normalizedPath, fileHandle, out var documentNode))
            {
                Logger.Info("File not found for reading", normalizedPath);
                return DokanResult.FileNotFound;
            }

            try
            {
                // Evaluated before the staged-diff check but used only on the local path; a null
                // handle counts as having no readable version.
                var handleHasReadableVersion = fileHandle != null && _handleManager.HasReadableVersion(fileHandle);
                // The range asked about is buffer.Length bytes from offset: for example, 4096
                // bytes at offset 8192 covers bytes 8192 to 12287.
                if (documentNode.StagedDiffCovers(offset, buffer.Length))
                {
                    documentNode.ReadContent(buffer, offset, out bytesRead, fileHandle?.PinnedVersionId);
                    return DokanResult.Success;
                }

                if (handleHasReadableVersion || !documentNode.NeedsRetrieveContent())
                    return ServeLocalContent(buffer, offset, out bytesRead, fileHandle, documentNode);

                var hydration = DokanCallbackBudget.RunSyncWithinDokanTimeout(_contentHydration.ReadRangeAsync(documentNode, offset, buffer));
                // Pinning happens before the status is checked, so even a failed or suspended
                // hydration that reported a version leaves the handle pinned to it.
                if (fileHandle != null && hydration.VersionId != null)
                    _handleManager.PinVersion(documentNode, fileHandle, hydration.VersionId);

                if (hydration.Status == HydrationReadStatus.Served)
                {
                    // Staged edits are combined with the hydrated bytes, and the count comes back
                    // from the overlay rather than from hydration alone.
                    bytesRead = documentNode.OverlayStagedDiff(offset, buffer, hydration.BytesRead);
                    return DokanResult.Success;
                }

                // The pinned version checked here may be the one pinned just above.
                if (hydration.Status == HydrationReadStatus.Suspended && (fileHandle?.PinnedVersionId != null))
                {
                    Logger.Warn("Cannot read, sync is suspended and the pinned version is not sealed", normalizedPath,
                        fileHandle.PinnedVersionId);
                    return OperationStatuses.AccessDenied;
                }

                if (hydration.Status == HydrationReadStatus.Timeout && !documentNode.ContentAvailable)
                {
                    Logger.Warn("Read timed out waiting for content that is still downloading", normalizedPath, offset);
                    return IoTimeout;
                }

                // The order of these checks matters. A timeout with content already available, or
                // a suspension without a pinned version while content is available, falls past
                // them to the local read below.
                if (hydration.Status is HydrationReadStatus.Gone or HydrationReadStatus.Error ||
                    !documentNode.ContentAvailable)
                {
                    Logger.Warn("Cannot read, the document's content is not local", normalizedPath, hydration.Status);
                    return OperationStatuses.AccessDenied;
                }

                Logger.Trace("Read served from local content", normalizedPath, hydration.Status);
                return ServeLocalContent(buffer, offset, out bytesRead, fileHandle, documentNode);
            }
            catch (TimeoutException timeoutException)
            {
                // A TimeoutException from any step inside the inner try maps to the same I/O
                // timeout status as a timed-out hydration.
                Logger.Warn(timeoutException, "Read gave up waiting for content", normalizedPath, offset);
                return IoTimeout;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error reading file", normalizedPath);
                return OperationStatuses.AccessDenied;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in HandlerReadDocument", offset, bytesRead, normalizedPath);
            return ExceptionToStatus.Convert(ex);
        }
    }

    private NtStatus ServeLocalContent(byte[] buffer, long offset, out int bytesRead, FileHandle fileHandle, Drive.Application.FileSystem.FileTree.IDocumentNode documentNode)
    {
        // The first local read through a handle without a pinned version pins the current version,
        // so later reads on that handle see the same version. Reads without a handle pass a null
        // version id.
        if (fileHandle != null && fileHandle.PinnedVersionId == null)
            _handleManager.PinCurrentVersion(documentNode, fileHandle);
        documentNode.ReadContent(buffer, offset, out bytesRead, fileHandle?.PinnedVersionId);

        return DokanResult.Success;
    }
}
