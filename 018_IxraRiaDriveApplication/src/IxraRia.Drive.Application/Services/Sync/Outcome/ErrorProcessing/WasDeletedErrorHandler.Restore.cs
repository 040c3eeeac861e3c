using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Extensions;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

internal sealed partial class WasDeletedErrorHandler {
    /// <summary>
    ///     Restores the deleted server document in its old parent, which is still alive, so the move can be
    ///     replayed onto it. A server that refuses the restore sends the rescue on down the ladder.
    /// </summary>
    private async Task<RestoreOutcome> TryRescueViaRestore(ErrorSolution solution, ErrorData data, long rescueCloudId) {
        long oldParentAccountId = data.Change.OldAccountId ?? data.Change.AccountId;
        try {
            await _remoteStorage.RestoreDocument(oldParentAccountId, rescueCloudId).ConfigureAwait(false);
        } catch (ServerRequestException ex) when (!ex.StatusCode.IsServerError()) {
            _logger.Info("WasDeleted/Moved: the server refused to restore the document; continuing to blob rescue.",
                data.Change.NodePath, rescueCloudId, ex.StatusCode);
            return RestoreOutcome.ContinueToBlobRescue;
        } catch (Exception ex) {
            DeferRescueOnTransientFailure(solution, data, ex,
                "WasDeleted/Moved: restore failed transiently; deferring rescue.", rescueCloudId);
            return RestoreOutcome.DeferredAsTransient;
        }

        _logger.Info("WasDeleted/Moved: document restored in its old parent; the move is replayed onto it.",
            data.Change.NodePath, rescueCloudId, data.Change.OldParentId);
        return RestoreOutcome.QueueRestoreReplay;
    }
}
