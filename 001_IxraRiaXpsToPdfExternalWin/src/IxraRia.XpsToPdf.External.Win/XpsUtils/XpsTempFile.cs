using System;
using System.IO;
using IxraRia.XpsToPdf.External.Win.Logging;

namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// Adjacent temp path for the inlined copy of a package; removed on dispose.
    /// </summary>
    internal sealed class XpsTempFile: IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// "C:\in\report.xps" gives "C:\in\report.temp.xps"; any file already at that path is
        /// deleted.
        /// </summary>
        public XpsTempFile(string sourceXpsPath)
        {
            // Requires an absolute full path, so GetDirectoryName finds a directory for anything
            // but a root.
            Utils.PathSecurity.ValidatePathDoesNotContainTraversals(sourceXpsPath);

            // Placed next to the source file.
            var directory = System.IO.Path.GetDirectoryName(sourceXpsPath)
                ?? throw new InvalidOperationException($"XPS path '{sourceXpsPath}' should be absolute and contain parent path.");
            Path = System.IO.Path.Combine(
                directory,
                System.IO.Path.GetFileNameWithoutExtension(sourceXpsPath) + ".temp.xps");
            
            // A leftover from a crashed previous run, if any.
            TryDelete();
        }

        /// <summary>
        /// Shadows System.IO.Path inside this class, hence the fully qualified calls.
        /// </summary>
        public string Path { get; }
        public void Dispose() => TryDelete();

        private void TryDelete()
        {
            if (File.Exists(Path))
            {
                // Failures are only logged, so Dispose never throws from the delete.
                try { File.Delete(Path); }
                catch (Exception ex) { Logger.Warn(ex, $"Failed to delete temp file '{Path}'."); }
            }
        }
    }
}
