using System.Runtime.CompilerServices;
using DokanNet;
using IxraRia.Common;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.FileSystem.Extensions;

/// <summary>
/// Extension methods for the FileAccess enum
/// </summary>
public static class FileAccessExtensions
{
    /// <summary>
    /// Checks whether the access mask requests reading.
    /// </summary>
    public static bool HasReadAccess(this FileAccess access)
    {
        return
            // File rights
            access.HasFlag(FileAccess.ReadData) ||
            // Generic rights
            access.HasFlag(FileAccess.GenericRead);
    }

    /// <summary>
    /// Checks whether the access mask requests writing. Appending counts as writing here, so any
    /// one of the three flags is enough.
    /// </summary>
    public static bool HasWriteAccess(this FileAccess access)
    {
        return
            // File access right
            access.HasFlag(FileAccess.WriteData) ||
            // Generic right
            access.HasFlag(FileAccess.GenericWrite) ||
            access.HasFlag(FileAccess.AppendData);
    }
}
