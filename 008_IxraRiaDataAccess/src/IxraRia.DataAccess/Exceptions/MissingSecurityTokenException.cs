/*
 * Exception for an authentication response that lacked a security token.
 */
namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class MissingSecurityTokenException : Exception
{
    public MissingSecurityTokenException(string message = "Missing Security Token from server response while authentificating") : base(message)
    {
    }
}
