/*
 * A snapshot of machine, OS and current-process state filled in by SystemDiagnosticsCollector.
 * Memory and Cpu start as empty objects so they are not null, while CurrentProcess must be
 * supplied by the caller.
 */
namespace IxraRia.Application.Feedback.SystemDiagnostics;

public class SystemDiagnosticsInfo
{
    public DateTime Timestamp { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string OsDescription { get; set; } = string.Empty;
    public bool Is64BitOs { get; set; }
    public int ProcessorCount { get; set; }
    public TimeSpan SystemUptime { get; set; }
    public MemoryInfo Memory { get; set; } = new();
    public CpuInfo Cpu { get; set; } = new();
    public required ProcessInfo CurrentProcess { get; set; }
}
