/*
 * Summarizes one zip run: entry names and error texts default to empty lists, TotalSize is a "KB"
 * string, and Error names a missing folder.
 */
namespace IxraRia.Application.Feedback.Logs;

public sealed class LogsCollectionSummary
{
    public int FilesAdded { get; init; }
    public int FilesSkipped { get; init; }
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public string? TotalSize { get; init; }
    public string? Error { get; init; }
}
