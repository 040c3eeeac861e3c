/*
 * Collects system diagnostics asynchronously; FeedbackService copies the result's Info and
 * Duration into its report.
 */
namespace IxraRia.Application.Feedback.SystemDiagnostics;

public interface ISystemDiagnosticsCollector
{
    Task<CollectDiagnosticsResult> CollectDiagnosticsAsync(CancellationToken cancellationToken = default);
}
