/*
 * Wraps a token refresh failure; GetInnerMessage prefers the cause's message over its own.
 */
namespace IxraRia.DataAccess.Exceptions;

public class RefreshTokenException : Exception
{
    public RefreshTokenException(string message, Exception innerException) : base(message, innerException) { }


    public string GetInnerMessage() => InnerException?.Message ?? Message;
}
