namespace IxraRia.Common.Diagnostics.Metrics;

/// <summary>
/// Whether operation timings are recorded, and where <see cref="FileMetricsSink"/> writes them.
/// </summary>
public sealed class PerformanceMetricsOptions
{
    public bool Enabled { get; init; }

    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>How often the pending samples are written out.</summary>
    public TimeSpan FlushInterval { get; init; } = TimeSpan.FromSeconds(30);
}
