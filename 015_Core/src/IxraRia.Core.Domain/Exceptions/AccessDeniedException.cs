/*
 * Exception with a default access-denied message for when permissions block the application.
 */
namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class AccessDeniedException : Exception
{
    public AccessDeniedException(string message = "Access Denied. Your user permissions don't allow you to access the application.")
        : base(message) { }
}
