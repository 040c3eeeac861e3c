/*
 * Event records published on an event bus around a drive upload: one when an upload starts, one
 * carrying the full context of a failed validation, and one naming the change ids still pending
 * after a replay.
 */
using IxraRia.Common.EventBus;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Events.Drive;

public record DriveUploadStarted(
    Guid ChangeId,
    long ParentId,
    string DocumentName,
    string NodePath) : IEvent;

public record DriveUploadValidationFailed : IEvent
{
    public required long AccountId { get; init; }
    public required string AccountName { get; init; }
    public required long ParentId { get; init; }
    public required string DirectoryName { get; init; }
    public required List<long> PathIds { get; init; }
    public required string DocumentName { get; init; }
    public required FolderClientAccess DirectoryAccess { get; init; }
    public required string NodePath { get; init; }
    public required string BlobPath { get; init; }
    /// <summary>
    /// Free-form text; no set of allowed values is enforced here.
    /// </summary>
    public required string RestrictionType { get; init; }
    public required DateTime FailedAt { get; init; }
}

public record DriveUploadsReplayed(IReadOnlySet<Guid> PendingChangeIds) : IEvent;
