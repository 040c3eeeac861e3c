/*
 * Builds and sends a problem report. SendFeedback gathers system diagnostics, the app's zipped
 * logs, the zipped ProgramData, installation info and event logs one after another. It puts their
 * summaries and durations into a ReportInfo that is serialized as indented JSON. It then sends
 * that JSON, the zips and the tagged user message through the feedback client obtained from
 * IDataAccessWrapper. Event log collection is wrapped separately so that its failure only drops
 * that attachment. Any other exception is logged and returned as false instead of thrown.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using IxraRia.Application.Feedback.EventLogs;
using IxraRia.Application.Feedback.Installation;
using IxraRia.Application.Feedback.Logs;
using IxraRia.Application.Feedback.ProgramData;
using IxraRia.Application.Feedback.SystemDiagnostics;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Domain.ApiArgs;
using StaticAppInfo = IxraRia.Configuration.ApplicationInfo.StaticAppInfo;

namespace IxraRia.Application.Feedback;

/// <summary>
/// Tags a report; its name prefixes the sent message, so BugReport with "app froze" becomes
/// "[BugReport] app froze".
/// </summary>
public enum FeedbackType
{
    Feedback,
    BugReport,
    AutoReport
}

/// <summary>
/// Sends a problem report: the user's message with the app's logs, a report of the system diagnostics and the
/// installation, the Windows event logs and the install logs (ProgramData).
/// </summary>
public sealed class FeedbackService : IFeedbackService
{
    /// <summary>
    /// Timeout handed to the event log collector on every report.
    /// </summary>
    private static readonly TimeSpan EventLogsTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Indented output keeps the report info attachment readable as plain JSON text; a single
    /// static instance is reused for every serialization.
    /// </summary>
    private static readonly JsonSerializerOptions ReportInfoJsonOptions = new() { WriteIndented = true };

    private readonly ILoginService _loginService;
    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ISystemDiagnosticsCollector _systemDiagnosticsCollector;
    private readonly ILogsCollector _logsCollector;
    private readonly IEventLogsCollector _eventLogsCollector;
    private readonly IInstallationInfoCollector _installationInfoCollector;
    private readonly IProgramDataCollector _programDataCollector;
    private readonly ILogger _logger = LogManager.GetLogger();

    public FeedbackService(ILoginService loginService, IDataAccessWrapper dataAccessWrapper,
        ISystemDiagnosticsCollector systemDiagnosticsCollector, ILogsCollector logsCollector,
        IEventLogsCollector eventLogsCollector, IInstallationInfoCollector installationInfoCollector,
        IProgramDataCollector programDataCollector)
    {
        _loginService = loginService;
        _dataAccessWrapper = dataAccessWrapper;
        _systemDiagnosticsCollector = systemDiagnosticsCollector;
        _logsCollector = logsCollector;
        _eventLogsCollector = eventLogsCollector;
        _installationInfoCollector = installationInfoCollector;
        _programDataCollector = programDataCollector;
    }

    /// <summary>
    /// Steps run in sequence and none uses another's result; all must finish before the report is
    /// built. Returns the feedback client's result, or false on any exception.
    /// </summary>
    public async Task<bool> SendFeedback(string feedback, FeedbackType type)
    {
        try
        {
            _logger.Info("Collecting the report", type);

            var diagnostics = await _systemDiagnosticsCollector.CollectDiagnosticsAsync().ConfigureAwait(false);
            var logs = await _logsCollector.GetZippedLogs().ConfigureAwait(false);
            var installLogs = await _programDataCollector.GetZippedProgramData().ConfigureAwait(false);
            var installation = _installationInfoCollector.Collect();
            // Goes through a wrapper that catches its own failures, so a failed event log export
            // leaves a null attachment rather than aborting the report.
            var eventLogs = await CollectEventLogsAsync().ConfigureAwait(false);

            var reportInfo = new ReportInfo
            {
                AppVersion = StaticAppInfo.AppVersion.ToString(),
                AppVersionTag = StaticAppInfo.AppInformationalVersion,
                SystemDiagnosticsInfo = diagnostics.Info,
                SystemDiagnosticsCollectingDuration = diagnostics.Duration,
                LogsSummary = logs.Zip.Summary,
                LogsCollectingDuration = logs.Zip.Duration,
                ExtensionLogs = logs.ExtensionLogs,
                InstallationInfo = installation.Info,
                InstallationInfoError = installation.Error,
                InstallLogsSummary = installLogs.Summary,
                InstallLogsCollectingDuration = installLogs.Duration,
            };

            var args = new SendFeedbackArgs
            {
                Email = _loginService.LoginEmail ?? _loginService.LastSignedInEmail ?? string.Empty,
                Message = $"[{type}] {feedback}",
                AppVersionInfo = StaticAppInfo.AppTitleWithVersion,
                OsInfo = RuntimeInformation.OSDescription,
                OsType = StaticAppInfo.OsType,
                LogsAttachment = logs.Zip.ZipData,
                ReportInfoAttachment = JsonSerializer.SerializeToUtf8Bytes(reportInfo, ReportInfoJsonOptions),
                EventLogsAttachment = eventLogs,
                InstallLogsAttachment = installLogs.ZipData,
            };

            // The event log size is logged as null when collection failed and the attachment is
            // null.
            _logger.Info("Sending the report", type, args.LogsAttachment.Length, args.EventLogsAttachment?.Length,
                args.InstallLogsAttachment?.Length);

            // The client is fetched from the wrapper at send time, and its boolean result becomes
            // the method's result.
            var isSent = await _dataAccessWrapper.GetFeedbackClient().SendFeedback(args).ConfigureAwait(false);
            _logger.Info("Report sent", type, isSent);
            return isSent;
        }
        catch (Exception ex)
        {
            // Failures in collecting, serializing or sending all end here and reach the caller
            // only as false.
            _logger.Error(ex, "Failed to send the report.", type);
            return false;
        }
    }

    /// <summary>
    /// Returns the zipped event logs, or null when the collector throws for any reason; the
    /// exception is logged as a warning.
    /// </summary>
    private async Task<byte[]?> CollectEventLogsAsync()
    {
        try
        {
            return await _eventLogsCollector.GetZippedEventLogs(EventLogsTimeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The report still goes without them.
            _logger.Warn(ex, "The event logs could not be collected.");
            return null;
        }
    }
}
