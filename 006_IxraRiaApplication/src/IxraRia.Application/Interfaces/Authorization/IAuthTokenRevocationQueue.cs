using static IxraRia.Application.ApplicationContext;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Media-like background service:
/// stores auth tokens first, then processes them in background.
/// </summary>
public interface IAuthTokenRevocationQueue
{
    /// <summary>
    /// Persists tokens from session immediately without waiting for remote API calls.
    /// </summary>
    void Enqueue(CurrentSession session);

    /// <summary>
    /// Starts asynchronous processing in background (fire-and-forget).
    /// </summary>
    void ProcessInBackground();

    /// <summary>
    /// Synchronously processes tokens that were added by <see cref="Enqueue"/> after startup processing.
    /// </summary>
    Task ProcessPendingAsync(CancellationToken cancellationToken);
}
