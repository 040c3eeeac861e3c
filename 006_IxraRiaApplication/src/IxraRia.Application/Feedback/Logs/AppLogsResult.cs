namespace IxraRia.Application.Feedback.Logs;

/// <summary>
/// The outcome of collecting the desktop app's logs, returned by
/// <see cref="IxraRia.Application.Feedback.Logs.LogsCollector"/>.
/// </summary>
public sealed class AppLogsResult
{
    /// <summary>
    /// The bounded archive of the app's own log files.
    /// </summary>
    public required LogsZipResult Zip { get; init; }

    /// <summary>
    /// What happened while mirroring the extension's logs into the app's log folder.
    /// It never fails the whole collection (see <see cref="ExtensionLogsMirrorResult"/>).
    /// </summary>
    public required ExtensionLogsMirrorResult ExtensionLogs { get; init; }
}
