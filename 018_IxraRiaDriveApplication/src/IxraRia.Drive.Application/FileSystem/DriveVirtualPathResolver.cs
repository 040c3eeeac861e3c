using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Drive.Application.FileSystem;

/// <summary>
/// Maps an OS-level absolute path to a virtual path inside the mounted drive tree.
/// Drive root is "\" on Windows and "/" on macOS. External drives outside the mount return false.
/// </summary>
public static class DriveVirtualPathResolver
{
    /// <summary>
    /// Turns an absolute OS path into a rooted virtual path.
    /// Returns false when the path is outside the drive (another disk, Recycle Bin, etc.).
    /// </summary>
    public static bool TryResolve(string absoluteLocalPath, string drivePath, [NotNullWhen(true)] out string? virtualPath)
    {
        virtualPath = null;
        if (string.IsNullOrEmpty(absoluteLocalPath) || string.IsNullOrEmpty(drivePath))
        {
            return false;
        }

        return OperatingSystem.IsMacOS()
            ? TryResolveUnderMountFolder(absoluteLocalPath, drivePath, out virtualPath)
            : TryResolveUnderDriveLetter(absoluteLocalPath, drivePath, out virtualPath);
    }

    /// <summary>
    /// Windows virtual drive mounted as a drive letter (e.g. B:\), not as a folder.
    /// </summary>
    private static bool TryResolveUnderDriveLetter(string absoluteLocalPath, string drivePath, [NotNullWhen(true)] out string? virtualPath)
    {
        virtualPath = null;

        if (!Path.IsPathRooted(absoluteLocalPath))
        {
            return false;
        }

        string? pathRoot = Path.GetPathRoot(absoluteLocalPath);
        if (string.IsNullOrEmpty(pathRoot))
        {
            throw new InvalidOperationException("Path root is empty.");
        }

        string normalizedPathRoot = pathRoot.TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(normalizedPathRoot, drivePath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string relativePath = Path.GetRelativePath(pathRoot, absoluteLocalPath);
        virtualPath = relativePath == "." ? "\\" : "\\" + relativePath.Replace("/", "\\");
        return true;
    }

    /// <summary>
    /// macOS mount folder (e.g. /Volumes/LanneTec): the mount root itself maps to "/".
    /// </summary>
    private static bool TryResolveUnderMountFolder(string absoluteLocalPath, string drivePath, [NotNullWhen(true)] out string? virtualPath)
    {
        virtualPath = null;

        string normalizedMount = drivePath.TrimEnd('/');
        if (normalizedMount.Length == 0 || !Path.IsPathRooted(absoluteLocalPath))
        {
            return false;
        }

        if (!absoluteLocalPath.StartsWith(normalizedMount, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string remainder = absoluteLocalPath[normalizedMount.Length..];
        if (remainder.Length == 0)
        {
            virtualPath = "/";
            return true;
        }

        if (remainder[0] != '/')
        {
            return false;
        }

        virtualPath = remainder.TrimEnd('/');
        if (virtualPath.Length == 0)
        {
            virtualPath = "/";
        }
        return true;
    }
}
