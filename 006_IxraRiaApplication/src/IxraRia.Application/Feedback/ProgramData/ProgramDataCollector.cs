/*
 * Zips every file under the shared application data folder, subfolders included. Files go in
 * newest first, and the run stops once about 25 MB of uncompressed data has been added.
 */
using IxraRia.Application.Feedback.Logs;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using ILogger = IxraRia.Common.Logging.ILogger;

namespace IxraRia.Application.Feedback.ProgramData;

public class ProgramDataCollector : IProgramDataCollector
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private const long TotalSizeLimit = 25 * 1024 * 1024;

    public Task<LogsZipResult> GetZippedProgramData()
    {
        return LogsZipper.ZipFolder(IxraRia.Configuration.ApplicationInfo.IxraRiaData.CommonAppDataDir, TotalSizeLimit, _logger);
    }
}
