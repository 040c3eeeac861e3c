/*
 * Snapshot built by MetricsAggregator.CreateSummary: the sorted group summaries plus the caller's
 * timestamp and dropped count.
 */
namespace IxraRia.Common.Diagnostics.Metrics;

public sealed class MetricsSummary
{
    public required DateTime GeneratedAtUtc { get; init; }
    public required IReadOnlyList<OperationSummary> Operations { get; init; }
    public required long DroppedSampleCount { get; init; }
}
