using Newtonsoft.Json;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadSource;

/// <summary>
/// A document the Drive uploads by itself: the history only mirrors it, from the Drive's upload events.
/// <see cref="OriginalPath"/> is the document's path in the Drive, <see cref="TempPath"/> the blob holding its content.
/// </summary>
public sealed class DriveUpload : IUploadSource
{
    public DriveUpload(string nodePath, string? blobPath) : this(Guid.NewGuid(), nodePath, blobPath)
    {
    }

    [JsonConstructor]
    private DriveUpload(Guid id, string originalPath, string? tempPath)
    {
        Id = id;
        OriginalPath = originalPath;
        TempPath = tempPath;
    }

    /// <summary>A Drive document whose content never reached a blob, e.g. one the validation refused.</summary>
    public static DriveUpload WithoutContent(string nodePath) => new(nodePath, null);

    [JsonProperty("id")]
    public Guid Id { get; }

    [JsonProperty("originalPath")]
    public string OriginalPath { get; }

    [JsonProperty("tempPath")]
    public string? TempPath { get; }

    [JsonIgnore]
    public bool IsReady => TempPath is not null;

    [JsonIgnore]
    public UploadSourceType Type => UploadSourceType.Drive;

    public Task<bool> WaitReady(TimeSpan timeout, CancellationToken cancellationToken = default) => Task.FromResult(IsReady);

    public void Cleanup()
    {
        // The blob belongs to the Drive's own storage, which cleans it up.
    }
}
