/*
 * Exception for an account that already exists, optionally wrapping a cause.
 */
namespace IxraRia.Core.Domain.Exceptions;

public class AccountExistsException : Exception
{
    public AccountExistsException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
