namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class WrongDomainException : Exception
{
    /// <summary>
    /// Falls back to a generic invalid-domain message when none is given.
    /// </summary>
    public WrongDomainException(string message = "Invalid firm domain") 
        : base(message) { }
}
