/*
 * Builds a SocketsHttpHandler whose connections are opened by a HappyEyeballsConnector that races
 * the resolved addresses. Cookies are off, pooled connections are recycled after five minutes and
 * connecting times out after thirty seconds. Redirects and gzip/deflate decompression are set by
 * the caller.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace IxraRia.DataAccess.Http;

internal static class LanneTecHttpHandler
{
    // Recycles pooled connections over long runs while keeping reuse across recent calls.
    private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The handler's connect timeout covers the whole ConnectCallback, including name resolution
    /// and every staggered attempt, not each address separately.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    public static SocketsHttpHandler Create(bool allowAutoRedirect = true, bool decompress = false)
    {
        // One connector per handler; the callback captures it and shares it across every
        // connection the handler opens.
        var connector = new HappyEyeballsConnector(new DnsHostAddressResolver(), new SocketEndPointConnector(), HappyEyeballsConnector.DefaultAttemptDelay);

        return new SocketsHttpHandler
        {
            AllowAutoRedirect = allowAutoRedirect,
            AutomaticDecompression = decompress ? DecompressionMethods.Deflate | DecompressionMethods.GZip : DecompressionMethods.None,
            PooledConnectionLifetime = PooledConnectionLifetime,
            ConnectTimeout = ConnectTimeout,
            UseCookies = false,
            ConnectCallback = async (context, cancellationToken) =>
            {
                // The token comes from the handler, so both the connect timeout and request
                // cancellation stop resolution and all pending attempts.
                var socket = await connector.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);

                // ownsSocket: disposing the stream closes the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
        };
    }
}
