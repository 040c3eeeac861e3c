/*
 * The JSON shape of a job marker file: Newtonsoft rejects a file that lacks DocumentName or
 * XpsName, while an absent JobId reads as zero and an absent Reason as null.
 */
using Newtonsoft.Json;

namespace IxraRia.Printer.External.Win;

public class PrintJobInfo
{
    public long JobId { get; init; }

    [JsonProperty(Required = Required.Always)]
    public required string DocumentName { get; init; }

    [JsonProperty(Required = Required.Always)]
    public required string XpsName { get; init; }

    public string? Reason { get; init; }

    public override string ToString() => $"JobId: {JobId}, DocumentName: {DocumentName}, XpsName: {XpsName}";
}
