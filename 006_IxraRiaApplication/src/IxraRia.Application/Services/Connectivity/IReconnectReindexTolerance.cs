namespace IxraRia.Application.Services;

/// <summary>
/// Provides a controlled delay between successive account-cache reindexing runs caused by rapid connectivity changes.
/// Used to avoid repeatedly hammering tree-index APIs immediately after a failed reconnect.
/// </summary>
public interface IReconnectReindexTolerance
{
    /// <summary>
    /// The time remaining until the next reindex attempt is allowed.
    /// </summary>
    TimeSpan TimeUntilAllowed();

    /// <summary>
    /// Waits until the tolerance period has elapsed before allowing another reindex attempt.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task WaitUntilAllowedAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Marks the current reindex attempt as complete and starts a new tolerance window.
    /// </summary>
    void MarkReindexed();
}
