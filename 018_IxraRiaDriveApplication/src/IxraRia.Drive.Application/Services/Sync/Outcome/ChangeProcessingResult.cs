namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Result of processing a local file system change.
/// </summary>
/// <param name="localChange">The change that was processed.</param>
/// <param name="pushResult">The result of the push operation, or null when failed.</param>
/// <param name="errorSolution">The error solution, or null when succeeded.</param>
/// <param name="repeatAttempt">The repeat attempt this result belongs to, or <see langword="null"/> when there is none.</param>
public class ChangeProcessingResult(LocalChange localChange, PushResult? pushResult, ErrorProcessing.ErrorSolution? errorSolution = null, int? repeatAttempt = null)
{
    /// <summary>
    /// Gets the local change that was processed.
    /// </summary>
    public LocalChange LocalChange { get; } = localChange;

    /// <summary>
    /// Gets the result of the push operation.
    /// </summary>
    public PushResult? PushResult { get; } = pushResult;

    /// <summary>
    /// Gets information about the error that occurred during processing, or null if no error occurred.
    /// </summary>
    public ErrorProcessing.ErrorSolution? ErrorSolution { get; } = errorSolution;

    /// <summary>
    /// Gets the repeat attempt the result was produced for, or <see langword="null"/> when there is none.
    /// </summary>
    public int? RepeatAttempt { get; } = repeatAttempt;

    /// <summary>
    /// Gets the pending repeat this result carries, or <see langword="null"/> when it carries none.
    /// </summary>
    public PendingRepeat? PendingRepeat { get; private init; }

    /// <summary>
    /// Gets a value indicating whether the change was successfully processed.
    /// </summary>
    public bool IsSuccess => ErrorSolution == null;

    /// <summary>
    /// Result of a failed attempt that will be repeated later, carrying its pending repeat.
    /// </summary>
    public static ChangeProcessingResult RepeatLater(PendingRepeat repeat, ErrorProcessing.ErrorSolution errorSolution) =>
        new(repeat.Change, pushResult: null, errorSolution, repeat.Attempt) { PendingRepeat = repeat };

    /// <summary>
    /// Creates a successful processing result with the push outcome.
    /// </summary>
    public static ChangeProcessingResult Success(LocalChange localChange, PushResult pushResult, int? repeatAttempt = null) =>
        new(localChange, pushResult, repeatAttempt: repeatAttempt);

    /// <summary>
    /// Creates a failed processing result with error solution.
    /// </summary>
    public static ChangeProcessingResult Fail(LocalChange localChange, ErrorProcessing.ErrorSolution errorSolution, int? repeatAttempt = null) =>
        new(localChange, pushResult: null, errorSolution, repeatAttempt);
}
