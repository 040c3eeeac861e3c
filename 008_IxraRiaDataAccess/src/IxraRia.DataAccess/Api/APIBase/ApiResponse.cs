using System.Net;
using System.Net.Http.Headers;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.DataAccess.Api.APIBase;

/// <summary>
/// A server's answer to one request: its body, status and headers, with the request it answers.
/// </summary>
public class ApiResponse
{
    public ApiResponse(HttpResponseMessage responseMessage, string response, HttpResponseHeaders headers, HttpStatusCode code,
        string url, string? data, HttpMethod method, string requestId)
    {
        ResponseMessage = responseMessage;
        Response = response;
        Headers = headers;
        Code = code;
        Url = url;
        Data = data;
        Method = method;
        RequestId = requestId;
    }

    /// <summary>The response body.</summary>
    public string Response { get; }

    public HttpResponseMessage ResponseMessage { get; }

    public HttpResponseHeaders Headers { get; }

    public HttpStatusCode Code { get; }

    public string Url { get; }

    /// <summary>The request body.</summary>
    public string? Data { get; }

    public HttpMethod Method { get; }

    /// <summary>The X-RequestId the request was sent with.</summary>
    public string RequestId { get; }

    public void EnsureSuccessStatusCode()
    {
        if ((int)Code is < 200 or > 299)
        {
            throw new ServerRequestException("Request failed", Code, Url);
        }
    }
}
