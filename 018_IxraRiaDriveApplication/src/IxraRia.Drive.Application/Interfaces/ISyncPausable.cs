/*
 * Lets a sync service pause and resume its work asynchronously, with optional cancellation.
 */
namespace IxraRia.Drive.Application.Interfaces;

public interface ISyncPausable
{
    bool IsPaused { get; }
    Task PauseAsync(CancellationToken cancellationToken = default);
    Task ResumeAsync(CancellationToken cancellationToken = default);
}
