using System.Net.WebSockets;

namespace IxraRia.DataAccess.Messaging;

/// <summary>
/// Wrapper around <see cref="ClientWebSocket"/> which allows the underlying BCL type to be replaced by a mock,
/// as <see cref="ClientWebSocket"/> is sealed and cannot be substituted directly in tests.
/// </summary>
public interface IClientWebSocket : IDisposable
{
    WebSocketState State { get; }

    /// <summary>
    /// Takes an HttpMessageInvoker, so the connection can reuse a handler supplied by the caller.
    /// </summary>
    Task ConnectAsync(Uri uri, HttpMessageInvoker invoker, CancellationToken cancellationToken);

    Task SendAsync(
        ArraySegment<byte> buffer,
        WebSocketMessageType messageType,
        bool endOfMessage,
        CancellationToken cancellationToken);

    Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);

    Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken);

    /// <summary>
    /// Closes only the sending side, while CloseAsync completes the full close handshake.
    /// </summary>
    Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken);
}
