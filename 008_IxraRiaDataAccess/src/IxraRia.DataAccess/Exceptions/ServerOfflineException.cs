/*
 * Exception for lost connectivity, plus helpers that look for a SocketException along an
 * exception's InnerException chain and rethrow the exception as this type.
 */
using System.Net.Sockets;

namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class ServerOfflineException : Exception
{
    private const string DefaultMessage = "Internet is unavailable or server is offline";

    public ServerOfflineException(string message = DefaultMessage)
        : base(message) { }


    public ServerOfflineException(Exception innerException) : this(DefaultMessage, innerException) { }


    public ServerOfflineException(string message, Exception innerException) : base(message, innerException) { }

    public static bool HasSocketExceptionInChain(Exception exception)
    {
        // A null argument throws ArgumentNullException instead of returning false.
        ArgumentNullException.ThrowIfNull(exception);

        // The loop starts with the exception itself, so a bare SocketException also matches; only
        // the single InnerException link is followed at each step.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException)
            {
                return true;
            }
        }

        return false;
    }

    public static void ThrowIfSocketExceptionInChain(Exception exception)
    {
        if (HasSocketExceptionInChain(exception))
        {
            // The original exception becomes InnerException under the default message.
            throw new ServerOfflineException(exception);
        }
    }
}
