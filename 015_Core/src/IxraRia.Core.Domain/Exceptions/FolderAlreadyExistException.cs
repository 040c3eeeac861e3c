/*
 * Exception with a caller-supplied message for a folder that already exists.
 */
namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class FolderAlreadyExistException : Exception
{
    public FolderAlreadyExistException(string message) : base(message) {}
}
