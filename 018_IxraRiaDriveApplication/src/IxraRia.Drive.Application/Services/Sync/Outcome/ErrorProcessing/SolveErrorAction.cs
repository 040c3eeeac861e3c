namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// Repeat and Defer both send the change back to the queue. Defer alone keeps the retry budget, so
/// using Repeat for a prerequisite wait spends attempts on a parent that an earlier change in the
/// same run creates anyway.
/// </summary>
public enum SolveErrorAction
{
    /// <summary>
    /// Retry against the canonical queue's monotonic attempt boundary. The
    /// applier classifies that boundary and chooses between immediate in-place
    /// finalization / reconcile-and-finalize (return <c>true</c>) and the
    /// ordinary return to the queue for the next processing pass (return
    /// <c>false</c>).
    ///
    /// This distinction is load-bearing: an inline retry returns an Outcome to
    /// its submitter, and the in-place reconcile-and-finalize shape is
    /// mechanically destructive precisely because no queue pass will then ever
    /// see the change.
    /// </summary>
    Repeat,

    /// <summary>
    /// Drop the current change and create a replacement change.
    /// </summary>
    /// <remarks>
    /// Replacement changes may be enqueued before errors from retried changes
    /// are processed in the current batch. Consumers must not assume all
    /// replacements are discoverable immediately. See <see
    /// cref="LocalChange.ReplacementMarker"/> and <see
    /// cref="ErrorSolutionOptions.Replace"/> for details on how replacements
    /// are tracked.
    /// </remarks>
    ReplaceChange,

    /// <summary>
    /// Abandon the current change without replacement.
    /// </summary>
    RemoveChange,

    /// <summary>
    /// Finalize the outcome as failed and complete it.
    /// </summary>
    CompleteWithError,

    /// <summary>
    /// Treat the error as recoverable, finalize the outcome successfully, and
    /// complete it.
    /// </summary>
    CompleteWithResult,

    /// <summary>
    /// Hold the change without consuming its retry budget, to be retried on
    /// the next queue pass after the identified prerequisite is handled.
    /// Reserved for prerequisite waits — the change's
    /// target parent is absent but an earlier change in the queue creates it
    /// this run; completed creations are removed, so the retry resolves. Like
    /// <see cref="Repeat"/>, the return to the queue is mechanical here.
    /// </summary>
    Defer
}
