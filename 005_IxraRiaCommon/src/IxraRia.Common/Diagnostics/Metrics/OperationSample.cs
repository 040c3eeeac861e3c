/*
 * Immutable record of one finished operation; a null QueueWaitTime means no queue wait was set.
 */
namespace IxraRia.Common.Diagnostics.Metrics;

public sealed record OperationSample(
    string Operation,
    DateTime StartedAtUtc,
    TimeSpan Duration,
    string Result,
    bool? CacheHit,
    int BackendRequestCount,
    TimeSpan BackendWaitTime,
    TimeSpan LockWaitTime,
    long Bytes,
    int ItemCount,
    TimeSpan? QueueWaitTime = null);
