/*
 * Abstracts sending an HTTP request and awaiting its response, with cancellation.
 */
namespace IxraRia.DataAccess.Http;

public interface IApiHttpClient
{
	Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
}
