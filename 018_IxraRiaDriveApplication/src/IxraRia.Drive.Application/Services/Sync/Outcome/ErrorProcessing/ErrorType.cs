namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// Specifies the category of error encountered during processing.
/// </summary>
/// <remarks>Use <see cref="ErrorType"/> to distinguish between common failure conditions, such as connection
/// issues, validation failures, or access problems. The <see cref="NotIdentified"/> value indicates that the error
/// type could not be determined. Handling code can use this enumeration to implement specific recovery or reporting
/// strategies for each error scenario.</remarks>
public enum ErrorType
{
    /// <summary>
    /// NotIdentified is the zero member, so an ErrorType that was never assigned reads as
    /// NotIdentified rather than as a real category.
    /// </summary>
    NotIdentified,
    ConnectionLost,
    InternalServerError,
    Validation,
    AlreadyExists,
    WasDeleted,
    BlockedToMove,
    DeletedParent,
    SignatureLocked,
    ChildrenPendingDeletion,
    ContentRejected
}
