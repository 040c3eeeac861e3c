/*
 * Exception for a server signature timeout, with a default message and an optional wrapped cause.
 */
namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class ServerSignatureTimeoutException : Exception
{
    public ServerSignatureTimeoutException(string message = "Server signature timeout error.")
        : base(message) { }

    public ServerSignatureTimeoutException(Exception innerException, string message = "Server signature timeout error.")
        : base(message, innerException) { }
}
