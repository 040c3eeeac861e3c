using System;
using System.IO;
using DokanNet;
using IxraRia.Drive.Application.FileSystem.FileTree;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.FileSystem.Handles;

/// <summary>
/// Represents an open file handle with access mode, sharing settings, and pinned version.
/// When the handle resolves to a content version, that version is pinned until the handle
/// closes, so a newer version arriving mid-read cannot swap the content underneath it.
/// </summary>
public sealed class FileHandle
{
    private readonly DateTime _createdAt;

    public FileHandle(IFileNode node, FileAccess access, FileShare share)
    {
        // The time is taken in UTC so that Age, which only ToString shows, is not skewed by
        // daylight-saving shifts.
        _createdAt = DateTime.UtcNow;

        // Each handle gets a fresh Guid, so two handles on the same node never share an entry in
        // the version store's pin registry.
        Id = Guid.NewGuid();
        Node = node;
        Access = access;
        Share = share;
    }

    /// <summary>
    /// Gets the stable identity under which the cache's pin registry tracks this handle.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the node this handle is open on.
    /// </summary>
    public IFileNode Node { get; }

    /// <summary>
    /// Gets the Dokan access mode requested on open.
    /// </summary>
    public FileAccess Access { get; }

    /// <summary>
    /// Gets the share mode requested on open.
    /// </summary>
    public FileShare Share { get; }

    /// <summary>
    /// Gets the version this handle is pinned to, or <see langword="null"/> for a handle that
    /// has no version resolved at open - a new file awaiting its first upload.
    /// </summary>
    public string? PinnedVersionId { get; internal set; }

    /// <summary>
    /// Gets the version a write is being recorded against rather than applied to, or
    /// <see langword="null"/> when the sealed staging content doubles as the write source.
    /// </summary>
    public string? PinnedDiffVersionId { get; internal set; }

    /// <summary>
    /// Gets a value indicating whether this handle can write to the file.
    /// </summary>
    public bool IsWriteable
    {
        get
        {
            // Any one of the three flags marks a writer. HasWriteHandles and the existing-handle
            // side of the sharing check both rely on this.
            return Access.HasFlag(FileAccess.WriteData)
                || Access.HasFlag(FileAccess.GenericWrite)
                || Access.HasFlag(FileAccess.AppendData);
        }
    }

    private TimeSpan Age => DateTime.UtcNow - _createdAt;

    public override string ToString()
    {
        return $"FileHandle: {Id} for {Node.Path} (Access={Access}, Share={Share}, Age={Age.TotalSeconds:F1}s)";
    }
}
