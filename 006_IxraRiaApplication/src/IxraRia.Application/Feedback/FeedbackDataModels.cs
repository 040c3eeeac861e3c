/*
 * Carries everything gathered for one feedback report: the app version with an optional tag, the
 * system diagnostics and the app log summary, each paired with how long it took to collect. It can
 * also hold the extension log mirror result, the installation details or an error text in their
 * place, and an install-log summary.
 */
using IxraRia.Application.Feedback.Installation;
using IxraRia.Application.Feedback.Logs;
using IxraRia.Application.Feedback.SystemDiagnostics;

namespace IxraRia.Application.Feedback;

public class ReportInfo
{
    public required string AppVersion { get; init; }
    public string? AppVersionTag { get; init; }

    public required SystemDiagnosticsInfo SystemDiagnosticsInfo { get; init; }

    public TimeSpan SystemDiagnosticsCollectingDuration { get; init; }

    public required LogsCollectionSummary LogsSummary { get; init; }

    public TimeSpan LogsCollectingDuration { get; init; }

    public ExtensionLogsMirrorResult? ExtensionLogs { get; init; }

    public InstallationInfo? InstallationInfo { get; init; }
    public string? InstallationInfoError { get; init; }

    public LogsCollectionSummary? InstallLogsSummary { get; init; }

    public TimeSpan InstallLogsCollectingDuration { get; init; }
}
