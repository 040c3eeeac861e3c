/*
 * Holds one pending local file-system change and derives a tag from its kind. The tag is rebuilt
 * from the current field values on every read. It carries the node's cloud identity, its tracking
 * ids and sequence, the retry count, content details, the previous location for moves, and the
 * last known cloud state.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Common.Extensions;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Represents a local file system change that needs to be synchronized with the cloud service.
/// </summary>
public record LocalChange
{
    public required ChangeTypes Type { get; init; }

    // Node properties
    public required string Name { get; set; }
    public required long AccountId { get; set; }
    public required long CloudParentId { get; set; }
    public long? CloudId { get; set; }

    // Tracking
    public required string NodePath { get; init; }
    public required Guid LocalId { get; init; }
    /// <summary>
    /// Each new record gets its own fresh Guid unless an initializer or setter replaces it.
    /// </summary>
    public Guid ChangeId { get; set; } = Guid.NewGuid();
    public DateTime ContentWriteTime { get; set; }
    public DateTime CommittedAt { get; set; }
    public long Sequence { get; set; }

    // Retry tracking
    public int NonRetriableFailures { get; set; }

    // Computed properties
    public bool IsDirectory => !IsDocument;
    public required bool IsDocument { get; set; }
    /// <summary>
    /// A change with no CloudId yet refers to a node that has no cloud counterpart recorded.
    /// </summary>
    public bool IsNewLocal => CloudId == null;
    /// <summary>
    /// The tag is computed again on each read, so changing Type, Name, CloudParentId or
    /// ContentWriteTime changes it. A Type outside the handled cases makes this getter throw.
    /// </summary>
    public string Tag => CreateTag(this);

    // Content Infos
    public string? BlobPath { get; set; }
    public string? ContentVersionId { get; set; }
    public string? RescueBlobSignedId { get; set; }
    public long? Size { get; set; }

    // Move/Transfer Info
    public string? OldPath { get; set; }
    public long? OldParentId { get; set; }
    public long? OldAccountId { get; set; }

    // Cloud status
    public DateTime? CloudUpdatedAt { get; set; }
    public string? CloudBlobId { get; set; }

    /// <returns>A stable identifier for this change's type, excluding the node path.</returns>
    public static string CreateTag(LocalChange localChange)
    {
        // CloudParentId and ContentWriteTime are non-nullable here, so the null checks for Moved
        // and Content in the other overload cannot trip through this path.
        return CreateTag(localChange.Type, localChange.Name, localChange.CloudParentId, localChange.ContentWriteTime);
    }

    /// <returns>A stable identifier for this change's type, excluding the node path.</returns>
    public static string CreateTag(ChangeTypes changeType, string nodeName, long? cloudParentId, DateTime? contentWriteTime)
    {
        // Created and Deleted tags carry only the kind, so any two creations share a tag. The
        // other kinds add the deciding value, for example "Renamed:[a.txt]" or "Moved:[42]". The
        // Content timestamp is formatted with the current culture.
        switch (changeType)
        {
            case ChangeTypes.Created:
                return ChangeTypes.Created.ToString();
            case ChangeTypes.Deleted:
                return ChangeTypes.Deleted.ToString();
            case ChangeTypes.Renamed:
                nodeName.ThrowIfArgumentNull();
                return $"{nameof(ChangeTypes.Renamed)}:[{nodeName}]";
            case ChangeTypes.Moved:
                cloudParentId.ThrowIfArgumentIs(null);
                return $"{nameof(ChangeTypes.Moved)}:[{cloudParentId}]";
            case ChangeTypes.Content:
                contentWriteTime.ThrowIfArgumentIs(null);
                return $"{nameof(ChangeTypes.Content)}:[{contentWriteTime}]";
            default:
                throw new ArgumentOutOfRangeException(nameof(changeType), changeType, null);
        }
    }
}
