/*
 * Snapshot of the current process. Sizes are in MB. PrivateMemoryMb, PeakWorkingSetMemoryMb and
 * HandleCount are filled only on Windows, and CpuUsagePercent is the share of all logical
 * processors used over a short sample.
 */
namespace IxraRia.Application.Feedback.SystemDiagnostics;

public class ProcessInfo
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public double WorkingSetMemoryMb { get; set; }
    public double? PrivateMemoryMb { get; set; }
    public double VirtualMemoryMb { get; set; }
    public double? PeakWorkingSetMemoryMb { get; set; }
    public int ThreadCount { get; set; }
    public int? HandleCount { get; set; }
    public DateTime StartTime { get; set; }
    public TimeSpan TotalProcessorTime { get; set; }
    public TimeSpan UserProcessorTime { get; set; }
    public double CpuUsagePercent { get; set; }
}
