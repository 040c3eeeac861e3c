namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// A document the engine has dropped from the tree, recorded so its last version can be restored.
/// </summary>
public sealed class TrashedDocument
{
    /// <summary>Local id of the dropped document.</summary>
    public Guid LocalId { get; set; }

    /// <summary>
    /// Where the document lived when it was dropped, so a restore can rebuild the path.
    /// </summary>
    public string PathAtDelete { get; set; } = string.Empty;

    /// <summary>When the document was dropped.</summary>
    public DateTimeOffset DeletedAt { get; set; }

    /// <summary>Why the document was dropped.</summary>
    public TrashReason Reason { get; set; }
}
