namespace IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

/// <summary>
/// One difference between what the tree held for a directory before a sync pass and what it
/// holds after. <see cref="PreviousPath"/> is set for renames.
/// </summary>
public sealed record DriveViewChange(
    DriveViewChangeKind Kind,
    string Path,
    bool IsDirectory,
    string? PreviousPath = null);
