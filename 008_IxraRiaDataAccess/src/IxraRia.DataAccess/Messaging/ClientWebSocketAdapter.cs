/*
 * Puts a ClientWebSocket behind IClientWebSocket and forwards each call unchanged. The only
 * setting it applies is the keep-alive interval, fixed when the adapter is built.
 */
using System.Net.Http;
using System.Net.WebSockets;

namespace IxraRia.DataAccess.Messaging;

internal sealed class ClientWebSocketAdapter(TimeSpan keepAliveInterval) : IClientWebSocket
{
    /// <summary>
    /// Options must be set before connecting, because ClientWebSocket rejects option changes once
    /// the connection has started.
    /// </summary>
    readonly ClientWebSocket _webSocket = new() { Options = { KeepAliveInterval = keepAliveInterval } };

    public WebSocketState State => _webSocket.State;

    /// <summary>
    /// Passing an HttpMessageInvoker sends the upgrade request through that invoker's handler, so
    /// the handler's connection settings apply to the socket.
    /// </summary>
    public Task ConnectAsync(Uri uri, HttpMessageInvoker invoker, CancellationToken cancellationToken)
    {
        return _webSocket.ConnectAsync(uri, invoker, cancellationToken);
    }

    public Task SendAsync(
        ArraySegment<byte> buffer,
        WebSocketMessageType messageType,
        bool endOfMessage,
        CancellationToken cancellationToken)
    {
        return _webSocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
    }

    public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
    {
        return _webSocket.ReceiveAsync(buffer, cancellationToken);
    }

    public Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
    {
        return _webSocket.CloseAsync(closeStatus, statusDescription, cancellationToken);
    }

    /// <summary>
    /// Sends a close frame without waiting for the peer's reply, whereas CloseAsync completes the
    /// full close handshake.
    /// </summary>
    public Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
    {
        return _webSocket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
    }

    /// <summary>
    /// A ClientWebSocket cannot connect a second time, so reconnecting needs a new adapter from the
    /// factory.
    /// </summary>
    public void Dispose()
    {
        _webSocket.Dispose();
    }
}
