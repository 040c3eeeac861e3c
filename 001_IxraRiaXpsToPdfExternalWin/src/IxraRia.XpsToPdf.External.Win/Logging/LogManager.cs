using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace IxraRia.XpsToPdf.External.Win.Logging
{
    /// <summary>
    /// Logging of the converter process: one file a day per process name in the folder given to <see cref="Configure"/>.
    /// Until it is configured (and after <see cref="Release"/>) lines go to the console.
    /// </summary>
    internal static class LogManager
    {
        private static readonly object SyncRoot = new object();

        private static Stream? _stream;
        private static StreamWriter? _writer;

        /// <summary>
        /// Gets a logger whose category is the caller's file name.
        /// </summary>
        public static ILogger GetLogger([CallerFilePath] string callerFilePath = "")
        {
            return new Logger(Path.GetFileNameWithoutExtension(callerFilePath));
        }

        /// <summary>
        /// Opens the log file of today in <paramref name="logFolder"/>, creating the folder when needed.
        /// </summary>
        public static void Configure(string logFolder)
        {
            Directory.CreateDirectory(logFolder);

            var processName = Process.GetCurrentProcess().ProcessName;
            var logFilePath = Path.Combine(logFolder, $"{processName}_{DateTime.Now:yyyyMMdd}.log");

            // Several converters may run at once: the file is shared and every line is appended at its current end.
            var stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            lock (SyncRoot)
            {
                ReleaseCore();
                _stream = stream;
                _writer = new StreamWriter(stream, new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Flushes and closes the log file.
        /// </summary>
        public static void Release()
        {
            lock (SyncRoot)
            {
                ReleaseCore();
            }
        }

        internal static void Write(string level, string category, string message, Exception? exception)
        {
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "[{0:yyyy-MM-dd HH:mm:ss.ffff}] [{1}] [{2,5}] [{3,2}] [{4}] {5}",
                DateTime.Now,
                level,
                Environment.ProcessId,
                Thread.CurrentThread.ManagedThreadId,
                category,
                message);
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }

            lock (SyncRoot)
            {
                if (_writer == null || _stream == null)
                {
                    Console.WriteLine(line);
                    return;
                }

                try
                {
                    _stream.Seek(0, SeekOrigin.End);
                    _writer.WriteLine(line);
                    _writer.Flush();
                }
                catch (IOException ex)
                {
                    Console.WriteLine($"Failed to write log line: {ex.Message}");
                    Console.WriteLine(line);
                }
            }
        }

        private static void ReleaseCore()
        {
            _writer?.Dispose();
            _writer = null;
            _stream = null;
        }
    }
}
