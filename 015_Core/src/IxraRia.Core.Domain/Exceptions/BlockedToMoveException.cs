/*
 * Exception with a caller-supplied message for a move that is blocked.
 */
namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class BlockedToMoveException : Exception
{
    public BlockedToMoveException(string message)
        : base(message) { }
}
