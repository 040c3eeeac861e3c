/*
 * Event data holding one flag: connected or not connected.
 */
namespace IxraRia.Application.Interfaces;

public class NetworkStatusEventArgs : EventArgs
{
    public NetworkStatusEventArgs(bool isConnected)
    {
        IsConnected = isConnected;
    }

    public bool IsConnected { get; }
}
