/*
 * Reacts to changes of the authentication state held by the app state provider. When it becomes
 * LoggedIn, the handler resolves the drive upload tracker, restarts unfinished uploads, runs the
 * printer and starts the client notification queue. When it becomes LoggedOut, it stops the
 * printer. Nothing is handled until Activate subscribes to StateChanged, and Deactivate or Dispose
 * removes that subscription.
 */
using IxraRia.Application.ApplicationState;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.Services.ClientNotifications;
using IxraRia.Uploads.Application.Services.Drive;
using IxraRia.Uploads.Application.UseCases;

namespace IxraRia.Uploads.Application.Events;

public class UserLoggedInEventHandler : IUserLoggedInEventHandler, IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly IAppStateProvider _appState;
    private readonly IPrintingClientService _printingClientService;

    public UserLoggedInEventHandler(IAppStateProvider appState, IPrintingClientService printerClientService)
    {
        _appState = appState;
        _printingClientService = printerClientService;
    }

    public void Activate()
    {
        _appState.StateChanged += OnAppStateChanged;
    }

    public void Deactivate()
    {
        _appState.StateChanged -= OnAppStateChanged;
    }

    public void Dispose()
    {
        Deactivate();
    }

    private void OnAppStateChanged(object? sender, AppStateChangedEventArgs eventArgs)
    {
        // Only the auth part of the old and new state is compared, so any other kind of state
        // change ends at the early return below.
        AuthState oldAuthState = eventArgs.OldState.AuthInfo.State;
        AuthState newAuthState = eventArgs.NewState.AuthInfo.State;

        // if both are the same, we don't need to do anything
        if (oldAuthState == newAuthState)
        {
            return;
        }

        // A new state other than LoggedIn or LoggedOut takes neither branch and does nothing.
        if (newAuthState == AuthState.LoggedIn)
        {
            // The resolved instance is discarded; only the resolution itself happens here, and it
            // comes before the uploads are restarted.
            _ = ServiceContainer.Get<DriveUploadTracker>();

            RestartUnfinishedUploads();
            // Unlike its neighbouring steps, this call has no catch here, so an exception from it
            // leaves the handler before the notification queue is started.
            _printingClientService.RunPrinter();
            StartClientNotificationQueue();
        }
        else if (newAuthState == AuthState.LoggedOut)
        {
            _printingClientService.StopPrinter();
        }
    }

    private void RestartUnfinishedUploads()
    {
        try
        {
            RestartUnfinishedUploadsUseCase useCase = ServiceContainer.Get<RestartUnfinishedUploadsUseCase>();
            useCase.Run();
        }
        catch (Exception exception)
        {
            // The exception is logged and not rethrown, so the printer and the notification queue
            // are still started after a failed restart.
            _logger.Error(exception, "Failed to restart the unfinished uploads");
        }
    }

    private void StartClientNotificationQueue()
    {
        try
        {
            ClientNotificationQueue queue = ServiceContainer.Get<ClientNotificationQueue>();
            queue.Start();
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to start the client notification queue");
        }
    }
}
