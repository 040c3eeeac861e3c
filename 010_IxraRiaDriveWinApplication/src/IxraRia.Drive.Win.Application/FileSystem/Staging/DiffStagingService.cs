/*
 * Coordinates the hydration service and the handle manager around an edit to a document whose
 * content may still be downloading. TryStage waits, within the attach budget, to attach to the
 * download's base version. It then begins a diff against that version on the document and pins the
 * handle to the returned staging id. TryPrepareSeal later waits, within the seal budget, for the
 * base content to become local, then has the document fill the staged diff. Both return false on a
 * timeout or a missing base, and true when there is nothing to do.
 */
using System;
using System.Threading;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Income.Hydration;
using IxraRia.Drive.Win.Application.FileSystem.Handles;

namespace IxraRia.Drive.Win.Application.FileSystem.Staging;

/// <summary>
/// Stages the edit behind a write handle on the version the document's download is based on,
/// and fills the staged diff with that base content before the edit is sealed.
/// </summary>
public class DiffStagingService : IDiffStagingService
{
    private readonly ILogger _logger;
    
    private readonly IContentHydrationService _contentHydration;
    private readonly IHandleManager _handleManager;
    private readonly HydrationSettings _settings;

    public DiffStagingService(
        IContentHydrationService contentHydration,
        IHandleManager handleManager,
        HydrationSettings settings)
    {
        _contentHydration = contentHydration;
        _handleManager = handleManager;
        _settings = settings;
        _logger = LogManager.GetLogger();
    }

    /// <inheritdoc/>
    public virtual bool TryStage(IDocumentNode document, FileHandle? fileHandle)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The source cancels itself once AttachWaitBudget elapses, and using disposes it on every
        // exit path.
        using var attachmentTimeout = new CancellationTokenSource(_settings.AttachWaitBudget);

        HydrationBaseResult result;

        // The filter catches only cancellation caused by this method's own timeout; any other
        // exception propagates to the caller.
        try
        {
            result = _contentHydration
                .AttachToBaseAsync(document, attachmentTimeout.Token)
                .RunSync();
        }
        catch (OperationCanceledException) when (attachmentTimeout.IsCancellationRequested)
        {
            _logger.Warn(
                "Gave up attaching to the document's download",
                document.Path,
                _settings.AttachWaitBudget);

            return false;
        }

        // Nothing on disk - let the hydration task finish a hydration that is already underway
        if (result.Status == HydrationBaseStatus.NotNeeded) return true;

        // Any other status, or Attached without a version id, leaves nothing to diff against.
        if (result.Status != HydrationBaseStatus.Attached
            || result.VersionId is not { } baseVersionId)
        {
            _logger.Warn(
                "Refusing an edit that has no base version to stage on",
                document.Path);

            return false;
        }

        // The handle is pinned to the staging id returned by BeginDiff, not to the base version.
        // When there is no handle, the diff is begun without a pin.
        var stagingId = document.BeginDiff(baseVersionId, result.ContentSize);

        if (fileHandle is not null)
        {
            _handleManager.PinDiffVersion(document, fileHandle, stagingId);
        }

        return true;
    }

    /// <inheritdoc/>
    public virtual bool TryPrepareSeal(IDocumentNode document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // With no staged diff there is nothing to fill, so sealing may proceed at once without
        // waiting.
        if (!document.HasStagedDiff) return true;

        using var hydrationTimeout = new CancellationTokenSource(_settings.SealWaitBudget);

        SyncContentResult hydration;

        try
        {
            hydration = _contentHydration
                .EnsureContentAsync(document, hydrationTimeout.Token)
                .RunSync();
        }
        catch (OperationCanceledException) when (hydrationTimeout.IsCancellationRequested)
        {
            _logger.Info(
                "The base content did not arrive in time to seal the edit",
                document.Path);

            return false;
        }

        // A result other than Success that arrives within the budget is logged as a warning and
        // blocks the seal.
        if (hydration is not SyncContentResult.Success)
        {
            _logger.Warn(
                "The base content of a staged edit is not local",
                document.Path,
                hydration);

            return false;
        }

        // The final answer comes from the document filling its staged diff with the now local base
        // content.
        return document.TryFillStagedDiff();
    }
}
