namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

/// <summary>
/// Decides how a failed push is answered (see <see cref="ErrorProcessor"/>).
/// </summary>
public interface IErrorProcessor
{
    Task<ErrorSolution> Process(ErrorData data);
}
