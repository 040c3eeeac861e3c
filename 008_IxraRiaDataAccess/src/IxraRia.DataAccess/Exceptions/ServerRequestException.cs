/*
 * Request failure exception that carries the HTTP status code and the URL, both printed ahead of
 * the standard ToString text.
 */
using System.Net;
namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class ServerRequestException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string? Url { get; }
    private const string DefaultMessage = "Server request exception";

    /// <summary>
    /// Leaves StatusCode at its default of zero and Url null, and falls back to the default message
    /// when message is null.
    /// </summary>
    public ServerRequestException(string? message, Exception? innerException = null)
        : base(message ?? DefaultMessage, innerException) { }


    public ServerRequestException(string message, HttpStatusCode statusCode, string? url, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Url = url;
    }

    /// <summary>
    /// Uses the default message when only a status code, and optionally a URL, is known.
    /// </summary>
    public ServerRequestException(HttpStatusCode statusCode, string? url = null, Exception? innerException = null) : this(DefaultMessage, statusCode, url, innerException) { }

    public override string ToString() => $"Status Code: {StatusCode}\nUrl: {Url}\n{base.ToString()}";
}
