using IxraRia.Application.Initialization;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.Services;
using IxraRia.Uploads.Application.Services.ClientNotifications;

namespace IxraRia.Uploads.Application;

/// <summary>
/// Starts the uploads part with the application: the sign-in handler that restarts unfinished uploads, runs the
/// printer and starts the client notification queue, and the handlers that flush the uploads on sign-out and shutdown.
/// </summary>
public sealed class UploadsModule : IApplicationModule
{
    private readonly IUserLoggedInEventHandler _userLoggedInEventHandler;
    private readonly UploadsShutdownFlushHandler _shutdownFlushHandler;
    private readonly ClientNotificationFlushHandler _clientNotificationFlushHandler;

    public UploadsModule(
        IUserLoggedInEventHandler userLoggedInEventHandler,
        UploadsShutdownFlushHandler shutdownFlushHandler,
        ClientNotificationFlushHandler clientNotificationFlushHandler)
    {
        _userLoggedInEventHandler = userLoggedInEventHandler;
        _shutdownFlushHandler = shutdownFlushHandler;
        _clientNotificationFlushHandler = clientNotificationFlushHandler;
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _ = _shutdownFlushHandler;
        _ = _clientNotificationFlushHandler;
        _userLoggedInEventHandler.Activate();
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        _userLoggedInEventHandler.Deactivate();
        return Task.CompletedTask;
    }
}
