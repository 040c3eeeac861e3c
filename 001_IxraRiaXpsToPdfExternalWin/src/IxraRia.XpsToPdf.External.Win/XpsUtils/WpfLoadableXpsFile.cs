/*
 * Gives WPF a path it can open for an XPS file: the extended-length prefix is removed, and a path
 * still 260 characters or longer is copied to a uniquely named temporary file. Dispose deletes
 * only that copy, so Path stays usable until disposal.
 */
using System;
using System.IO;
using IxraRia.XpsToPdf.External.Win.Logging;
using IxraRia.XpsToPdf.External.Win.Utils;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    internal sealed class WpfLoadableXpsFile : IDisposable
    {
        private const int MaxPath = 260;

        // Extended-length path prefix; stripped before the path length is checked.
        private const string ExtendedLengthPrefix = @"\\?\";

        private static readonly ILogger Logger = LogManager.GetLogger();

        private readonly string? _temporaryCopyPath;

        public WpfLoadableXpsFile(string xpsPath)
        {
            PathSecurity.ValidatePathDoesNotContainTraversals(xpsPath);

            var candidate = StripExtendedLengthPrefix(xpsPath);
            // A 259-character path after stripping is used in place; at 260 or more the copy is
            // made.
            if (candidate.Length < MaxPath)
            {
                Path = candidate;
            }
            else
            {
                _temporaryCopyPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    $"tdxps_{Guid.NewGuid():N}.xps");
                Logger.Info("XPS path is longer than MAX_PATH; copying to " +
                            $"'{_temporaryCopyPath}' so WPF can open it by path.");
                // The copy reads from the original, unstripped path.
                File.Copy(xpsPath, _temporaryCopyPath, overwrite: true);
                Path = _temporaryCopyPath;
            }
        }

        public string Path { get; }

        public void Dispose()
        {
            // There is nothing to delete when the source was used in place.
            if (_temporaryCopyPath == null)
                return;
            if (!File.Exists(_temporaryCopyPath))
                return;

            // Deletion failures are logged, not thrown, so Dispose never throws from this step.
            try
            {
                File.Delete(_temporaryCopyPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to delete temporary XPS copy '{_temporaryCopyPath}'.");
            }
        }

        private static string StripExtendedLengthPrefix(string path)
        {
            // "\\?\UNC\server\share" drops seven characters to "\server\share" and regains a
            // leading backslash as "\\server\share".
            if (path.StartsWith(ExtendedLengthPrefix + @"UNC\", StringComparison.Ordinal))
                return @"\" + path.Substring(ExtendedLengthPrefix.Length + 3);
            if (!path.StartsWith(ExtendedLengthPrefix, StringComparison.Ordinal))
                return path;
            return path.Substring(ExtendedLengthPrefix.Length);
        }
    }
}
