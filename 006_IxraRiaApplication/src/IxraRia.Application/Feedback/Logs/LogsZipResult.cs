/*
 * Pairs the archive bytes with their summary and the zip time.
 */
namespace IxraRia.Application.Feedback.Logs;

public sealed class LogsZipResult
{
    public required byte[] ZipData { get; init; }
    public required LogsCollectionSummary Summary { get; init; }
    public required TimeSpan Duration { get; init; }
}
