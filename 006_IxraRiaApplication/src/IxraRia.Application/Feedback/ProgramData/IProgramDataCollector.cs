using IxraRia.Application.Feedback.Logs;
namespace IxraRia.Application.Feedback.ProgramData;

/// <summary>
/// Reuses LogsZipResult from the Logs feature; only restricted ProgramData content is packaged.
/// </summary>
public interface IProgramDataCollector
{
    /// <summary>
    /// Packages the ProgramData folder (restricted content) into a single zip archive and returns the path.
    /// </summary>
    Task<LogsZipResult> GetZippedProgramData();
}
