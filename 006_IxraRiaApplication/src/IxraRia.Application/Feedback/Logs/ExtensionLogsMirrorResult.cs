/*
 * Records the extension-log mirror outcome; the shared NotApplicable instance keeps every default
 * (false, null, 0), and a null SourcePath is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace IxraRia.Application.Feedback.Logs;

public sealed class ExtensionLogsMirrorResult
{
    public static ExtensionLogsMirrorResult NotApplicable { get; } = new();

    public bool Applicable { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourcePath { get; init; }

    public bool SourceExists { get; init; }

    public int FilesCopied { get; init; }
}
