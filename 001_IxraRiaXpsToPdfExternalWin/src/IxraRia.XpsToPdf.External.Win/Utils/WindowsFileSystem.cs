using System;
using System.IO;

namespace IxraRia.XpsToPdf.External.Win.Utils
{
    /// <summary>
    /// Files are accessed through full paths carrying the local device path prefix "\\?\",
    /// so that long paths are not cut off by the OS path length limitation:
    /// https://learn.microsoft.com/en-us/dotnet/standard/io/file-path-formats
    /// </summary>
    internal static class WindowsFileSystem
    {
        private static readonly string LongPathPrefix = "\\\\?\\";

        // Path traversals '..' in the input path are rejected, the path is made full
        // and the local device path prefix "\\?\" is added unless it is already present.
        public static string ResolveFullPath(string path)
        {
            // Runs on the raw input, before GetFullPath collapses any ".." and hides it.
            PathSecurity.ValidateNoTraversalSegments(path);
            var fullPath = Path.GetFullPath(path);
            // Relative input is resolved against the process's current directory.
            return EnsureLongPathPrefix(fullPath);
        }

        private static string EnsureLongPathPrefix(string fullPath)
        {
            // Throw argument exception here, this path is not supposed to be bad at this stage.
            if (string.IsNullOrEmpty(fullPath))
            {
                throw new ArgumentOutOfRangeException(nameof(fullPath), "Path can't be null or empty.");
            }

            // Throw argument exception here, this path is not supposed to be bad at this stage.
            if (!Path.IsPathRooted(fullPath))
            {
                throw new ArgumentOutOfRangeException(nameof(fullPath), "Path must be rooted.");
            }

            // Don't re-prefix paths that are already local-device path prefixed.
            if (fullPath.StartsWith(LongPathPrefix))
            {
                return fullPath;
            }

            // Reached only after the prefix check, since "\\?\" paths also start with "\\".
            // Substring(1) drops one leading backslash, so "\\server\share\f" becomes
            // "\\?\UNC\server\share\f".
            var fullLongPath = fullPath.StartsWith("\\\\")
                ? LongPathPrefix + "UNC" + fullPath.Substring(1)
                : LongPathPrefix + fullPath;
            return fullLongPath;
        }
    }
}
