/*
 * Takes the shutdown flush handler as a constructor dependency, so the handler, whose constructor
 * subscribes it to flush requests, is built before the module. Initialization and shutdown do no
 * further work.
 */
using IxraRia.Application.Initialization;
using IxraRia.Drive.Application.Services;

namespace IxraRia.Drive.Application;

public sealed class DriveModule : IApplicationModule
{
    private readonly DriveShutdownFlushHandler _shutdownFlushHandler;

    public DriveModule(DriveShutdownFlushHandler shutdownFlushHandler)
    {
        _shutdownFlushHandler = shutdownFlushHandler;
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _ = _shutdownFlushHandler;
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
