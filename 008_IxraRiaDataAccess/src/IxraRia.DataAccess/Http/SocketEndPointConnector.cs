/*
 * Opens one TCP socket to an IP endpoint with Nagle's algorithm off. It returns the socket
 * connected or disposes it on failure.
 */
using System.Net;
using System.Net.Sockets;

namespace IxraRia.DataAccess.Http;

internal sealed class SocketEndPointConnector : IEndPointConnector
{
    public async Task<Socket> ConnectAsync(IPEndPoint endPoint, CancellationToken cancellationToken)
    {
        // The family is taken from the endpoint, so both IPv4 and IPv6 addresses work. NoDelay
        // sends small writes without batching.
        var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };

        try
        {
            await socket.ConnectAsync(endPoint, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // The socket never connected: dispose it and leave the failure to the caller.
            socket.Dispose();
            // A bare throw rethrows the original exception, cancellation included, with its stack
            // trace intact.
            throw;
        }
    }
}
