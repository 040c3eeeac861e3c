/*
 * Contract for shutting the application down asynchronously, with optional cancellation.
 */
namespace IxraRia.Application.Interfaces;

public interface IGracefulShutdown
{
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}
