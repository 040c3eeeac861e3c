namespace IxraRia.Application.Initialization;

/// <summary>
/// Registry of services started at startup — reverse-lifecycle shutdown surface.
/// </summary>
internal interface IStartedServices
{
    /// <summary>
    /// Stops the services registered as started at startup; cancellable.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);
}
