/*
 * Owns one file path and deletes that file on Dispose. CreateRandomTempFile makes a new empty file
 * with a GUID name in the application's temp folder and wraps it.
 */
using System;
using System.IO;
using IxraRia.Common.Logging;
using IxraRia.Configuration;

namespace IxraRia.Printer.External.Win
{
    internal class TempFileDisposable : IDisposable
    {
        #region Constants

        private static readonly ILogger Logger = LogManager.GetLogger();

        #endregion

        #region Properties

        public string FilePath { get; }

        #endregion

        #region Constructor

        public TempFileDisposable(string filePath)
            => FilePath = filePath;

        #endregion
        #region Methods

        /// <summary>
        /// The name is the GUID's 32 hex digits with no extension. The loop repeats only if that
        /// name already exists, and the file is created and closed before returning, so the caller
        /// gets an existing empty file.
        /// </summary>
        public static TempFileDisposable CreateRandomTempFile()
        {
            var tempDir = ApplicationInfo.IxraRiaData.AppDataTempDir;

            // Ensure the temp directory exists
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            while (true)
            {
                var randomFilePath = Path.Combine(tempDir, Guid.NewGuid().ToString("N"));

                // Check for existence to avoid overwriting an existing file
                // (extremely unlikely with a GUID, but a good safeguard)
                if (File.Exists(randomFilePath))
                    continue;

                // Create the file immediately and close the handle
                File.Create(randomFilePath).Dispose();

                return new TempFileDisposable(randomFilePath);
            }
        }

        /// <summary>
        /// Deletes only if the file still exists. Any failure is logged rather than thrown, and a
        /// second call finds nothing to delete.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to delete temp file '{FilePath}'.");
            }
        }
        #endregion
    }
}
