namespace IxraRia.Drive.Application.FileSystem.Versions;

public sealed class DocumentVersionEntry
{
    public string Id { get; set; } = string.Empty;

    public int Ordinal { get; set; }
    
    public string PathAtSeal { get; set; }

    public long Size { get; set; }

    public DateTimeOffset SealedAt { get; set; }

    public List<Guid> OutcomeChangeIds { get; set; } = [];

    /// <summary>
    /// Current on the index returns the first entry with this flag set.
    /// </summary>
    public bool IsCurrent { get; set; }

    public bool IsBackup { get; set; }

    /// <summary>
    /// True if a snapshot was retained and has since been replaced. 
    /// The entry is kept in the index as part of the timeline.
    /// </summary>
    public bool IsSuperseded { get; set; }

    public DateTimeOffset? RetainedAsBackupAt { get; set; }
}
