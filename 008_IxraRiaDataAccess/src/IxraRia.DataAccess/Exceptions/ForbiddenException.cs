/*
 * Permission-denied exception with a default user-facing message; the second constructor keeps the
 * causing exception as InnerException.
 */
namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class ForbiddenException : Exception
{
    public ForbiddenException(string message = "Your user permissions don't allow you to perform this action")
        : base(message) { }

    public ForbiddenException(Exception innerException, string message = "Your user permissions don't allow you to perform this action")
        : base(message, innerException) { }
}
