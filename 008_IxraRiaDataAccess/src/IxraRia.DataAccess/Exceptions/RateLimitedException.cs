/*
 * Rate-limit exception that carries the raw response and an optional retry delay.
 */
using IxraRia.Common.Extensions;

namespace IxraRia.DataAccess.Exceptions;

public sealed class RateLimitedException : Exception
{
    public string Response { get; }
    public TimeSpan? RetryAfter { get; }

    public RateLimitedException(string response, TimeSpan? retryAfter) : base("Rate limited")
    {
        Response = response;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Puts the retry delay and the response ahead of the standard exception text, so logs show
    /// them first.
    /// </summary>
    public override string ToString() => $"{RetryAfter.ToLoggedVar(nameof(RetryAfter))}\n{Response.ToLoggedVar(nameof(Response))}\n{base.ToString()}";
}
