/*
 * Gathers the app's logs for a report by first mirroring the extension's logs into the app log
 * folder and then zipping every *.log under that folder, subfolders included.
 */
using static IxraRia.Application.ApplicationContext;
using IxraRia.Common.Logging;
using ILogger = IxraRia.Common.Logging.ILogger;

namespace IxraRia.Application.Feedback.Logs;

public class LogsCollector : ILogsCollector
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private const long TotalSizeLimit = 500 * 1024 * 1024;

    public async Task<AppLogsResult> GetZippedLogs()
    {
        // Must run before zipping, so the copied files under the extension subfolder land in the
        // same archive.
        var extensionLogs = ExtensionLogsMirror.CopyIntoAppLogs(AppData.LogFolder, _logger);

        var zip = await LogsZipper.ZipLogFiles(AppData.LogFolder, TotalSizeLimit, SearchOption.AllDirectories, _logger);

        return new AppLogsResult
        {
            Zip = zip,
            ExtensionLogs = extensionLogs
        };
    }
}
