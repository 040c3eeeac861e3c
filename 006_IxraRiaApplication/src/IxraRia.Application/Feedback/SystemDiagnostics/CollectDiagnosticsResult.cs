/*
 * Pairs the system diagnostics with their collection time.
 */
namespace IxraRia.Application.Feedback.SystemDiagnostics;

public sealed class CollectDiagnosticsResult
{
    public required SystemDiagnosticsInfo Info { get; init; }
    public TimeSpan Duration { get; init; }
}
