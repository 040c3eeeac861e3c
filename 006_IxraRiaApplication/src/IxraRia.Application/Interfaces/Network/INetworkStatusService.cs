using IxraRia.Application.Services;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Exposes the application's logical network availability state.
/// </summary>
public interface INetworkStatusService
{
    event EventHandler<NetworkStatusEventArgs>? Changed;

    bool IsConnected { get; }
    /// <summary>
    /// Synchronous wait bounded by timeout; returns whether the network is connected.
    /// </summary>
    bool WaitConnection(TimeSpan timeout);
}
