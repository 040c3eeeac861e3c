/*
 * Reports AlreadyExists and BlockedToMove as non-retriable; every other ErrorType, including
 * NotIdentified, gives false.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

public static class ErrorTypeExtensions
{
    public static bool IsNonRetriable(this ErrorType errorType)
    {
        switch (errorType)
        {
            case ErrorType.AlreadyExists:
            case ErrorType.BlockedToMove:
                return true;

            default:
                return false;
        }
    }
}
