namespace IxraRia.DataAccess.Messaging;

/// <summary>
/// Creates <see cref="IClientWebSocket"/> instances configured with keep-alive support.
/// </summary>
public interface IClientWebSocketFactory
{
    /// <summary>
    /// Each call yields an IDisposable socket that the caller must dispose.
    /// </summary>
    IClientWebSocket Create(TimeSpan keepAliveInterval);
}
