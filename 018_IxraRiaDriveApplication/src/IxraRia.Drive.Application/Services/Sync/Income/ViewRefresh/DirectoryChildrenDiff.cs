using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

/// <summary>
/// One child of a directory, reduced to the fields we compare.
/// </summary>
public readonly record struct DirectoryChildState(Guid LocalId, string Path, bool IsDirectory, long Size, DateTime LastWriteTime);

/// <summary>
/// Compares two states of the SAME directory: capture each loaded directory before and after a
/// pass, and report what changed.
///
/// <para>
/// <b>Identity is <see cref="IFileNode.LocalId"/>, never the cloud id.</b>
/// </para>
/// </summary>
public static class DirectoryChildrenDiff
{
    /// <summary>
    /// Captures the shape of a directory's loaded children.
    /// </summary>
    public static IReadOnlyList<DirectoryChildState> Capture(IEnumerable<IFileNode> children)
    {
        ArgumentNullException.ThrowIfNull(children);

        return children
            .Select(static child => new DirectoryChildState(
                child.LocalId,
                child.Path,
                child.IsDocument == false,
                child is IDocumentNode document ? document.Size : 0L,
                child.LastWriteTime))
            .ToList();
    }

    /// <summary>
    /// Computes the difference between two captures: vanished children in
    /// <paramref name="before"/>'s order, then appeared, renamed and updated children in
    /// <paramref name="after"/>'s order. A path change (ignoring case) counts as a rename.
    /// </summary>
    public static IReadOnlyList<DriveViewChange> Between(
        IReadOnlyList<DirectoryChildState> before,
        IReadOnlyList<DirectoryChildState> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Each capture must hold unique LocalIds; ToDictionary throws ArgumentException on a
        // duplicate.
        var beforeById = before.ToDictionary(static child => child.LocalId);
        var afterById = after.ToDictionary(static child => child.LocalId);
        var changes = new List<DriveViewChange>();

        foreach (var child in before)
            if (afterById.ContainsKey(child.LocalId) == false) // vanished node
                changes.Add(new DriveViewChange(DriveViewChangeKind.Vanished, child.Path, child.IsDirectory));

        foreach (var child in after)
            if (beforeById.TryGetValue(child.LocalId, out var previous) == false)
                changes.Add(new DriveViewChange(DriveViewChangeKind.Appeared, child.Path, child.IsDirectory));
            else if (string.Equals(previous.Path, child.Path, StringComparison.OrdinalIgnoreCase) == false)
                changes.Add(new DriveViewChange(DriveViewChangeKind.Renamed, child.Path, child.IsDirectory, previous.Path));
            else if (previous.Size != child.Size || previous.LastWriteTime != child.LastWriteTime)
                changes.Add(new DriveViewChange(DriveViewChangeKind.Updated, child.Path, child.IsDirectory));

        return changes;
    }
}
