/*
 * Success-or-failure outcome with an optional error message and description. Success() returns one
 * shared instance, which works because every property is get-only.
 */
namespace IxraRia.Presentation.Data;

public class TaskResult
{
    private static readonly TaskResult SuccessInstance = new(isSuccess: true);

    public TaskResult(bool isSuccess, string? errorMessage = null, string? errorDescription = null)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
        ErrorDescription = errorDescription;
    }

    public bool IsSuccess { get; }
    public string? ErrorMessage { get; }
    public string? ErrorDescription { get; }

    public static TaskResult Success() => SuccessInstance;

    public static TaskResult Failed(string errorMessage, string? errorDescription = null) =>
        new(false, errorMessage, errorDescription);
}
