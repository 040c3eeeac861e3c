using System.Net.Http;

namespace IxraRia.DataAccess.Http;

public sealed class PooledApiHttpClient : IApiHttpClient, IDisposable
{
    // One client shared by every request so calls reuse pooled connections instead of opening and
    // tearing one down per call.
    private readonly HttpClient _client = new(LanneTecHttpHandler.Create(allowAutoRedirect: true, decompress: true)) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The client timeout is infinite, so only the caller's token and the handler's connect timeout
    /// bound a call.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        return _client.SendAsync(request, cancellationToken);
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}
