/*
 * Exception with a caller-supplied message for an entity that fails validation.
 */
namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class EntityValidationException : Exception
{
    public EntityValidationException(string message) : base(message) { }
}
