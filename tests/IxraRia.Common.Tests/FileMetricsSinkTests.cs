using IxraRia.Common.Diagnostics.Metrics;

namespace IxraRia.Common.Tests;

public class FileMetricsSinkTests
{
    [Fact]
    public void Timed_operations_are_written_as_samples_and_summarised_per_operation_and_result()
    {
        using var folder = new TempFolder();
        var options = new PerformanceMetricsOptions { Enabled = true, OutputDirectory = folder.Path, FlushInterval = TimeSpan.FromHours(1) };
        using var sink = new FileMetricsSink(options);
        var metrics = new OperationMetrics(options, sink);

        for (var i = 0; i < 3; i++)
        {
            using var scope = metrics.BeginOperation("ReadFile");
            scope.SetResult("Ok");
            scope.AddBytes(1024);
        }

        sink.Flush();

        var samples = File.ReadAllLines(Assert.Single(Directory.GetFiles(folder.Path, "perf-samples_*.jsonl")));
        var summary = File.ReadAllText(Assert.Single(Directory.GetFiles(folder.Path, "perf-summary_*.json")));
        Assert.Equal(3, samples.Length);
        Assert.Contains("\"operation\": \"ReadFile\"", summary);
        Assert.Contains("\"count\": 3", summary);
        Assert.Contains("\"bytesTotal\": 3072", summary);
    }
}
