using System.Net.NetworkInformation;
using IxraRia.Application.Events;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

/// <summary>
/// Follows the two things the application's connection rests on: whether the machine has a network, as the OS
/// reports it, and whether the backend answers, as the requests report it (<see cref="ServerReachabilityReportedEvent"/>).
/// </summary>
internal sealed class NetworkAvailabilityTracker : IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger = LogManager.GetLogger();

    private volatile bool _isNetworkAvailable;
    private volatile bool _isServerReachable = true;

    public NetworkAvailabilityTracker(IEventBus eventBus)
    {
        _eventBus = eventBus;
        _isNetworkAvailable = ReadNetworkAvailability();

        _eventBus.Subscribe<ServerReachabilityReportedEvent>(OnServerReachabilityReported);
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    public event Action? Changed;

    public bool IsNetworkAvailable => _isNetworkAvailable;

    public bool IsServerReachable => _isServerReachable;

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _eventBus.Unsubscribe<ServerReachabilityReportedEvent>(OnServerReachabilityReported);
    }

    private void OnServerReachabilityReported(ServerReachabilityReportedEvent reported)
    {
        if (_isServerReachable == reported.IsReachable)
        {
            return;
        }

        _isServerReachable = reported.IsReachable;
        _logger.Info("Server reachability changed", reported.IsReachable);
        RaiseChanged();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (_isNetworkAvailable == e.IsAvailable)
        {
            return;
        }

        _isNetworkAvailable = e.IsAvailable;
        _logger.Info("Network availability changed", e.IsAvailable);
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Network availability handler failed.");
        }
    }

    private bool ReadNetworkAvailability()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch (Exception ex)
        {
            // Without an answer from the OS the requests themselves tell.
            _logger.Warn(ex, "The OS did not tell whether a network is available.");
            return true;
        }
    }
}
