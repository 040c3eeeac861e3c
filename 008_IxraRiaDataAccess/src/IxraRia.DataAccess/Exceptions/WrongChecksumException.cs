/*
 * Plain exception type that takes only a message, named for a checksum mismatch.
 */
namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class WrongChecksumException : Exception
{
    public WrongChecksumException(string message) : base(message) { }
}
