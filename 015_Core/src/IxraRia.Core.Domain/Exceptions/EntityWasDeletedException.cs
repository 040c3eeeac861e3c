/*
 * Exception with a caller-supplied message for an entity that was already deleted.
 */
namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class EntityWasDeletedException : Exception
{
    public EntityWasDeletedException(string message)
        : base(message)
    { }
}
