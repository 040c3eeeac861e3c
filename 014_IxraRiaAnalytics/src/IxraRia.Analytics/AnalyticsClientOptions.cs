using System;

namespace IxraRia.Analytics;

/// <summary>
/// How <see cref="AnalyticsQueueWorker"/> talks to the analytics endpoint.
/// </summary>
public sealed class AnalyticsClientOptions {
  /// <summary>
  /// Where the batches are posted. No endpoint is configured in this build: the
  /// batches are then recorded in the analytics log only.
  /// </summary>
  public Uri? Endpoint { get; init; }

  public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

  /// <summary>
  /// A batch is sent as soon as this many events are waiting.
  /// </summary>
  public int MaxBatchSize { get; init; } = 25;
}
