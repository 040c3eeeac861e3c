/*
 * CPU details for a report. Name stays "Unknown" if nothing better is found, ClockSpeedMhz is null
 * without a rated clock, and a null Error is omitted from JSON.
 */
using System.Text.Json.Serialization;

namespace IxraRia.Application.Feedback.SystemDiagnostics;

public class CpuInfo
{
    public string Name { get; set; } = "Unknown";
    public string Architecture { get; set; } = string.Empty;
    public int NumberOfCores { get; set; }
    public int NumberOfLogicalProcessors { get; set; }
    public int? ClockSpeedMhz { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; set; }
}
