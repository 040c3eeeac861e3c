using System;
using System.IO;
using System.Linq;

namespace IxraRia.XpsToPdf.External.Win.Utils
{
    /// <summary>
    /// Path validation helpers.
    /// </summary>
    internal static class PathSecurity
    {
        /// <summary>
        /// Both separators are split on, so "a/../b" and "a\..\b" are rejected alike.
        /// </summary>
        private static readonly char[] PathSeparators =
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// Validates whether path is not empty string and does not contain path segment traversals like ".." (parent path).
        /// </summary>
        /// <param name="path">Path to validate.</param>
        /// <exception cref="ArgumentException">Parameter '<paramref name="path"/>' has null or empty value.</exception>
        /// <exception cref="InvalidOperationException">Parameter '<paramref name="path"/>' contains traversals '..'.</exception>
        public static void ValidateNoTraversalSegments(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            // Only a segment exactly equal to ".." is rejected; "...", "..name" and "." pass, and
            // relative paths are allowed here.
            if (path.Split(PathSeparators).Any(segment => segment == ".."))
            {
                throw new InvalidOperationException($"Path '{path}' cannot contain traversal segments '..'.");
            }
        }

        /// <summary>
        /// Validates whether path is not empty string, has no leading or trailing spaces, is absolute and full,
        /// and does not contain path segment traversals like ".." (parent path).
        /// </summary>
        /// <param name="path">Exact path to validate.</param>
        /// <exception cref="ArgumentException">Parameter '<paramref name="path"/>' has null or empty value or has spaces at the start or end of the string.</exception>
        /// <exception cref="InvalidOperationException">Parameter '<paramref name="path"/>' is not an absolute full path or contains traversals '..'.</exception>
        public static void ValidatePathDoesNotContainTraversals(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            // Trim strips any leading or trailing whitespace, so a tab or newline is rejected just
            // like a space.
            var cleanedPath = path.Trim();

            // Make sure the path does not have un-needed parts like starting and ending spaces.
            if (path != cleanedPath)
            {
                // Simply throw here without touching the file system. This is a user error.
                throw new ArgumentException($"Path '{path}' cannot start and end with spaces.");
            }

            if (!System.IO.Path.IsPathRooted(path))
            {
                throw new InvalidOperationException($"Path '{path}' must be absolute.");
            }

            // Runs before GetFullPath, which collapses "..", so a traversal gets this specific
            // error rather than the "must be full" one.
            if (path.Split(PathSeparators).Any(segment => segment == ".."))
            {
                throw new InvalidOperationException($"Path '{path}' cannot contain traversal segments '..'.");
            }

            // Exact comparison: "C:/a", "C:\a\.\b" and a drive-relative "\a" all differ from their
            // full form and are rejected.
            if (System.IO.Path.GetFullPath(path) != path)
            {
                throw new InvalidOperationException($"Path '{path}' must be full.");
            }
        }
    }
}
