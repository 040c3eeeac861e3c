// ReSharper disable InconsistentNaming

namespace IxraRia.Application.Feedback.Logs;

/// <summary>
/// Abstraction of gathering local logs.
/// </summary>
public interface ILogsCollector
{
    /// <summary>
    /// Gets the logs zip.
    /// </summary>
    /// <returns>Returns the order zip file.</returns>
    Task<AppLogsResult> GetZippedLogs();
}
