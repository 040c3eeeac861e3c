using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

/// <summary>
/// The application's network state: offline without a network, waiting for the connection while the backend
/// does not answer, online otherwise. It is kept in the application state and announced on change.
/// </summary>
internal sealed class NetworkStatusService : INetworkStatusService, IDisposable
{
    private readonly NetworkAvailabilityTracker _tracker;
    private readonly IAppStateController _appStateController;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _stateLock = new();
    private readonly ManualResetEventSlim _connected = new(false);

    public NetworkStatusService(NetworkAvailabilityTracker tracker, IAppStateController appStateController)
    {
        _tracker = tracker;
        _appStateController = appStateController;
        _tracker.Changed += Update;
        Update();
    }

    public event EventHandler<NetworkStatusEventArgs>? Changed;

    public bool IsConnected => _connected.IsSet;

    public bool WaitConnection(TimeSpan timeout) => _connected.Wait(timeout);

    public void Dispose()
    {
        _tracker.Changed -= Update;
    }

    private void Update()
    {
        bool wasConnected;
        NetworkState state;
        lock (_stateLock)
        {
            state = !_tracker.IsNetworkAvailable ? NetworkState.Offline
                : !_tracker.IsServerReachable ? NetworkState.WaitingConnection
                : NetworkState.Online;

            wasConnected = _connected.IsSet;
            if (state == NetworkState.Online)
            {
                _connected.Set();
            }
            else
            {
                _connected.Reset();
            }

            switch (state)
            {
                case NetworkState.Offline:
                    _appStateController.SwitchToOffline();
                    break;
                case NetworkState.WaitingConnection:
                    _appStateController.SwitchToWaitingConnection();
                    break;
                default:
                    _appStateController.SwitchToOnline();
                    break;
            }
        }

        var isConnected = state == NetworkState.Online;
        if (wasConnected == isConnected)
        {
            return;
        }

        _logger.Info("Network status changed", state);
        try
        {
            Changed?.Invoke(this, new NetworkStatusEventArgs(isConnected));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Network status handler failed.");
        }
    }
}
