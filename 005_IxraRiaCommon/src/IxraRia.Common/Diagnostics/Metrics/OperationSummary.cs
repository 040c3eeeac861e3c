namespace IxraRia.Common.Diagnostics.Metrics;

/// <summary>
/// The figures of one operation, result and cache outcome in a <see cref="MetricsSummary"/>.
/// </summary>
public sealed class OperationSummary
{
    public required string Operation { get; init; }
    public required string Result { get; init; }
    public bool? CacheHit { get; init; }
    public long Count { get; init; }
    public double DurationMsP50 { get; init; }
    public double DurationMsP95 { get; init; }
    public double DurationMsP99 { get; init; }
    public double DurationMsMean { get; init; }
    public double DurationMsMin { get; init; }
    public double DurationMsMax { get; init; }
    public long BackendRequestsTotal { get; init; }
    public double BackendRequestsMean { get; init; }
    public double BackendWaitMsTotal { get; init; }
    public double BackendWaitMsMax { get; init; }
    public double LockWaitMsTotal { get; init; }
    public double LockWaitMsMax { get; init; }
    public long BytesTotal { get; init; }
    public long ItemsTotal { get; init; }
    public double? ThroughputMiBPerSec { get; init; }
    public double? QueueWaitMsTotal { get; init; }
    public double? QueueWaitMsMean { get; init; }
    public double? QueueWaitMsMax { get; init; }
    public double? EndToEndMsP50 { get; init; }
    public double? EndToEndMsP95 { get; init; }
    public double? EndToEndMsP99 { get; init; }
}
