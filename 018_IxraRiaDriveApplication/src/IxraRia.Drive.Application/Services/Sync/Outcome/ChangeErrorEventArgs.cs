namespace IxraRia.Drive.Application.Services.Sync.Outcome;

using IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// Event data for reporting an error encountered during a file system change processing.
/// </summary>
public sealed class ChangeErrorEventArgs : System.EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeErrorEventArgs"/> class.
    /// </summary>
    public ChangeErrorEventArgs(LocalChange change, ErrorSolution errorSolution)
    {
        // A null change or solution throws here, so handlers can rely on both being set.
        Change = change ?? throw new System.ArgumentNullException(nameof(change));
        ErrorSolution = errorSolution ?? throw new System.ArgumentNullException(nameof(errorSolution));
    }

    /// <summary>
    /// Gets the local change associated with the error.
    /// </summary>
    public LocalChange Change { get; }

    /// <summary>
    /// Gets the result of error processing that has the solution on how to handle the error.
    /// </summary>
    public ErrorSolution ErrorSolution { get; }
}
