namespace IxraRia.Application.Exceptions;

/// <summary>
/// A backend request that was not carried out for a reason the application handles as a whole
/// (the session ended or is paused, the server is offline, ...).
/// </summary>
public class RequestCancelledException : Exception
{
    public RequestCancelledException(string message, RequestCancellationReason reason, Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }

    public RequestCancellationReason Reason { get; }
}
