/*
 * Replaces the text of any AuthorizationException, subclasses included, with a fixed display
 * message.
 */
namespace IxraRia.DataAccess.Exceptions;

public static class ExceptionExtensions {
    public static string GetDisplayMessage(this Exception exception) {
        return exception is AuthorizationException
            ? "Authorization error"
            : exception.Message;
    }
}
