/*
 * Creates a new ClientWebSocketAdapter for each call, using the given keep-alive interval.
 */
namespace IxraRia.DataAccess.Messaging;

internal sealed class ClientWebSocketFactory : IClientWebSocketFactory
{
    public IClientWebSocket Create(TimeSpan keepAliveInterval)
    {
        return new ClientWebSocketAdapter(keepAliveInterval);
    }
}
