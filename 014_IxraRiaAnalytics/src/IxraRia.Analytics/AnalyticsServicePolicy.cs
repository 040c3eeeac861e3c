/*
 * Defines the timing settings for analytics delivery and repairs bad ones: Normalize replaces a
 * non-positive interval or timeout, or a null or empty retry list, with its default and leaves
 * every other value as it is.
 */
using System;
using System.Collections.Generic;

namespace IxraRia.Analytics;

public sealed class AnalyticsServicePolicy {
  public static readonly TimeSpan DefaultSendInterval =
      TimeSpan.FromMinutes(10);

  public static readonly IReadOnlyList<TimeSpan> DefaultRetryDelays = [
    TimeSpan.FromMinutes(1),
    TimeSpan.FromMinutes(5),
    TimeSpan.FromMinutes(15)
  ];

  public TimeSpan SendInterval { get; init; } = DefaultSendInterval;

  public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
      DefaultRetryDelays;

  public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

  /// <summary>
  /// Returns this instance when no value changed, and otherwise a copy; for example, a SendInterval
  /// of minus one second becomes ten minutes while RetryDelays keeps the same list reference.
  /// </summary>
  internal AnalyticsServicePolicy Normalize() {
    TimeSpan sendInterval = SendInterval;
    if (sendInterval <= TimeSpan.Zero)
      sendInterval = DefaultSendInterval;

    IReadOnlyList<TimeSpan> retryDelays = RetryDelays;
    if (retryDelays == null || retryDelays.Count == 0)
      retryDelays = DefaultRetryDelays;

    TimeSpan requestTimeout = RequestTimeout;
    if (requestTimeout <= TimeSpan.Zero)
      requestTimeout = TimeSpan.FromSeconds(30);

    if (sendInterval == SendInterval && ReferenceEquals(retryDelays, RetryDelays)
        && requestTimeout == RequestTimeout)
      return this;

    return new() {
      SendInterval = sendInterval,
      RetryDelays = retryDelays,
      RequestTimeout = requestTimeout
    };
  }
}
