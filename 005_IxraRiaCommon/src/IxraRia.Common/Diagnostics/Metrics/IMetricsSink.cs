namespace IxraRia.Common.Diagnostics.Metrics;

/// <summary>
/// Where finished <see cref="OperationSample"/>s go.
/// </summary>
public interface IMetricsSink
{
    /// <summary>
    /// Receives each sample once its operation scope has been disposed.
    /// </summary>
    void Record(OperationSample sample);
}
