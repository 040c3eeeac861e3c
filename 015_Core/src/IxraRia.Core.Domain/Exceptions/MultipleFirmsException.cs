/*
 * Exception that carries the list of firms the caller can choose from, exposed through
 * AvailableFirms.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Core.Domain.Exceptions;

[Serializable]
public class MultipleFirmsException : Exception
{
    public MultipleFirmsException(string message, List<FirmInfo> firms)
        : base(message)
    {
        AvailableFirms = firms;
    }

    public List<FirmInfo> AvailableFirms { get; }
}
