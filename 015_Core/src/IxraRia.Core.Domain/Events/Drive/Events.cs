using System;
using System.Collections.Generic;
using IxraRia.Common.EventBus;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Events.Drive;

/// <summary>
/// Records that a drive document upload command was accepted, with the target
/// account, directory and paths of the document.
/// </summary>
public record DriveUploadCommitted : IEvent
{
    /// <summary>
    /// The completed, failed, reverted and progress events carry this same ChangeId field.
    /// </summary>
    public required Guid ChangeId { get; init; }
    public required long AccountId { get; init; }
    public required string AccountName { get; init; }
    public required long ParentId { get; init; }
    public required string DirectoryName { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two events holding equal ids in separate
    /// lists are unequal; the list itself stays mutable after init.
    /// </summary>
    public required List<long> PathIds { get; init; }
    public required string DocumentName { get; init; }
    public required FolderClientAccess DirectoryAccess { get; init; }
    public required string NodePath { get; init; }
    public required string BlobPath { get; init; }
    /// <summary>
    /// Nullable yet required, so every initializer must assign CloudId explicitly, even when the
    /// value is null.
    /// </summary>
    public required long? CloudId { get; init; }
    public required bool IsCreate { get; init; }
    public required DateTime CommittedAt { get; init; }
}

/// <summary>
/// Triggered after a file has been successfully uploaded.
/// </summary>
public record DriveUploadCompleted(
    Guid ChangeId,
    long ParentId,
    string DocumentName,
    string NodePath,
    Document UploadedDocument) : IEvent;

/// <summary>
/// Emitted when uploading fails.
/// </summary>
public record DriveUploadFailed(
    Guid ChangeId,
    long ParentId,
    string DocumentName,
    string NodePath,
    string ErrorMessage) : IEvent;

/// <summary>
/// Emitted when an upload is reverted.
/// </summary>
public record DriveUploadReverted(Guid ChangeId, string NodePath) : IEvent;

/// <summary>
/// Reports the progress of an upload in percent.
/// </summary>
public record DriveUploadProgress(
    Guid ChangeId,
    long ParentId,
    string DocumentName,
    string NodePath,
    int Percent) : IEvent;
