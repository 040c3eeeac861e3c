namespace IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

/// <summary>
/// The identity of one node as it appears in the damaged tree file: the local surrogate
/// <see cref="LocalId"/>, the key under which the node sits, and its synchronisation attributes.
/// </summary>
public sealed record NodeIdentity
{
    /// <summary>
    /// Never Guid.Empty when built by TreeRebuildIdentityCapture, which skips such nodes.
    /// </summary>
    public required Guid LocalId { get; init; }

    /// <summary>Null when the tree file recorded no cloud id for the node.</summary>
    public long? CloudId { get; init; }

    /// <summary>
    /// The key under which the node was stored in the tree file.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Forms the recovery lookup key together with CloudId.
    /// </summary>
    public required bool IsDocument { get; init; }

    /// <summary>The content synchronisation state, as its numeric value.</summary>
    public int? ContentSyncState { get; init; }

    public DateTime? CloudUpdatedAt { get; init; }
}
