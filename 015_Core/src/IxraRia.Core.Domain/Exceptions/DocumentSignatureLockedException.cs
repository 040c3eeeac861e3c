/*
 * Exception with a caller-supplied message for a document whose signature state locks it.
 */
namespace IxraRia.Core.Domain.Exceptions;

public class DocumentSignatureLockedException : Exception
{
    public DocumentSignatureLockedException(string message) : base(message) { }
}
