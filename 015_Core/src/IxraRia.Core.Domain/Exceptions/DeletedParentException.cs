/*
 * Exception with a caller-supplied message naming a parent that was deleted.
 */
namespace IxraRia.Core.Domain.Exceptions;

public class DeletedParentException : Exception
{
    public DeletedParentException(string message)
        : base(message)
    { }
}
