using Newtonsoft.Json;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadSource;

/// <summary>
/// A file of the user's own disk, uploaded where it lies: nothing is prepared and nothing is cleaned up.
/// </summary>
public sealed class LocalDocument : IUploadSource
{
    public LocalDocument(string originalPath) : this(Guid.NewGuid(), originalPath)
    {
    }

    [JsonConstructor]
    private LocalDocument(Guid id, string originalPath)
    {
        Id = id;
        OriginalPath = originalPath;
    }

    [JsonProperty("id")]
    public Guid Id { get; }

    [JsonProperty("originalPath")]
    public string OriginalPath { get; }

    /// <summary>A local file has no temporary copy; its own path is uploaded.</summary>
    [JsonIgnore]
    public string? TempPath => null;

    [JsonIgnore]
    public bool IsReady => true;

    [JsonIgnore]
    public UploadSourceType Type => UploadSourceType.LocalFile;

    public Task<bool> WaitReady(TimeSpan timeout, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public void Cleanup()
    {
        // The file belongs to the user: it stays where it is.
    }
}
