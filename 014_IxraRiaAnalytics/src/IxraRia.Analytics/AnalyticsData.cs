using System;
using System.Collections.Generic;

namespace IxraRia.Analytics;

/// <summary>
/// One analytics event: its name, its parameters and when it happened.
/// </summary>
public sealed record AnalyticsData(string EventName,
                                   IReadOnlyDictionary<string, object?> Parameters,
                                   DateTimeOffset Timestamp);

/// <summary>
/// The events sent in one request.
/// </summary>
public sealed record AnalyticsBatch(IReadOnlyList<AnalyticsData> Events);
