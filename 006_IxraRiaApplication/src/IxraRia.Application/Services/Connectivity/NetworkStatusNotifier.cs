using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services;

/// <summary>
/// Passes the network status changes on as plain connected / disconnected notices.
/// </summary>
internal sealed class NetworkStatusNotifier : INetworkStatusNotifier, IDisposable
{
    private readonly INetworkStatusService _networkStatusService;

    public NetworkStatusNotifier(INetworkStatusService networkStatusService)
    {
        _networkStatusService = networkStatusService;
        _networkStatusService.Changed += OnChanged;
    }

    public event Action<bool>? Changed;

    public void Dispose()
    {
        _networkStatusService.Changed -= OnChanged;
    }

    private void OnChanged(object? sender, NetworkStatusEventArgs e)
    {
        Changed?.Invoke(e.IsConnected);
    }
}
