namespace IxraRia.Common.Diagnostics.Metrics;

/// <summary>
/// Where operation-timing samples go, and how to ask whether anyone would keep them.
/// </summary>
public interface IOperationMetrics
{
    /// <summary>True iff there is somewhere for a sample to go.</summary>
    bool IsEnabled { get; }

    /// <summary>Starts timing one operation; dispose (i.e. by the <c>using</c> statement) to record it.</summary>
    OperationMetricScope BeginOperation(string operationName);
}
