/*
 * Hands out a live OperationMetricScope when the options say metrics are enabled, and the shared
 * no-op Disabled scope otherwise; _options.Enabled is read again on every call.
 */
namespace IxraRia.Common.Diagnostics.Metrics;

public sealed class OperationMetrics : IOperationMetrics
{
    private readonly PerformanceMetricsOptions _options;
    private readonly IMetricsSink _sink;

    public OperationMetrics(PerformanceMetricsOptions options, IMetricsSink sink)
    {
        _options = options;
        _sink = sink;
    }

    public bool IsEnabled => _options.Enabled;

    public OperationMetricScope BeginOperation(string operationName)
    {
        return _options.Enabled
            ? OperationMetricScope.Begin(operationName, _sink)
            : OperationMetricScope.Disabled;
    }
}
