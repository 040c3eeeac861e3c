namespace IxraRia.Common.IO;

/// <summary>
/// Checks on folders that a component deletes or rewrites files in, so that a wrong setting cannot point it at a
/// whole drive or outside the folder it was given.
/// </summary>
public static class PathUtils
{
    /// <exception cref="ArgumentException">The path is empty or the root of a file system.</exception>
    public static void ValidateNonRootPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath);
        if (root != null && string.Equals(Path.TrimEndingDirectorySeparator(fullPath), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"The path '{path}' is the root of a file system.", nameof(path));
        }
    }

    /// <exception cref="ArgumentException">The path is empty or steps up with a <c>..</c> segment.</exception>
    public static void ValidatePathDoesNotContainTraversals(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var segments = path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment == ".."))
        {
            throw new ArgumentException($"The path '{path}' contains a parent directory traversal.", nameof(path));
        }
    }
}
