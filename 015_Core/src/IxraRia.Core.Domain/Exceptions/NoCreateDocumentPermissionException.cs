namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class NoCreateDocumentPermissionException : Exception
{
    public NoCreateDocumentPermissionException(string message)
        : base(message) { }
}
