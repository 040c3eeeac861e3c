namespace IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

/// <summary>
/// A point-in-time record of the identities held by a tree file that failed its
/// integrity check and is about to be rebuilt from empty
/// (<see cref="IxraRia.Drive.Application.Interfaces.INodeIdentityRecovery"/>).
/// </summary>
public sealed class TreeIdentitySnapshot
{
    /// <summary>The snapshot layout revision this build reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// The data revision the snapshot was salvaged at; <c>null</c> when the file carried none.
    /// </summary>
    public int? SourceDataSchemeVersion { get; init; }

    /// <summary>
    /// Only nodes with a non-empty LocalId, in the order the tree file listed them.
    /// </summary>
    public required IReadOnlyList<NodeIdentity> Nodes { get; init; }
}
