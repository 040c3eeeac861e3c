/*
 * Memory figures in GB, rounded to two decimals. The nullable fields stay null when they could not
 * be read, and a null Error is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace IxraRia.Application.Feedback.SystemDiagnostics;

public class MemoryInfo
{
    public double TotalPhysicalMemoryGb { get; set; }
    public double? AvailableMemoryGb { get; set; }
    public double? UsedMemoryGb { get; set; }
    public double? MemoryUsagePercentage { get; set; }
    public double? TotalVirtualMemoryGb { get; set; }
    public double? AvailableVirtualMemoryGb { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; set; }
}
