using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

/// <summary>
/// Announces that a loaded directory's VISIBLE SHAPE changed — a child appeared, vanished,
/// was renamed or updated — WITHOUT the tree itself being torn down.
/// </summary>
public sealed class DirectoryContentsChangedEventArgs : EventArgs
{
    /// <summary>
    /// WHICH directory changed.
    /// </summary>
    public DirectoryNode Directory { get; }

    /// <summary>
    /// What changed, in the order <see cref="DirectoryChildrenDiff.Between"/> produces: vanished
    /// children in the <b>before</b> capture's order, then appeared, renamed and updated children
    /// in the <b>after</b> capture's order.
    /// </summary>
    public IReadOnlyList<DriveViewChange> Changes { get; }

    /// <param name="directory">Which directory changed.</param>
    /// <param name="changes">What changed in it.</param>
    public DirectoryContentsChangedEventArgs(DirectoryNode directory, IReadOnlyList<DriveViewChange> changes)
    {
        Directory = directory;
        // The list is stored as passed, so later changes to it by the caller show through.
        Changes = changes;
    }
}
