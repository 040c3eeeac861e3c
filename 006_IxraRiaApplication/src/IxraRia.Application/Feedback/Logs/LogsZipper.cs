/*
 * Packs files from a folder into an in-memory zip for feedback reports, either *.log files or
 * every file, and reports what went in. Both public entry points delegate to ZipDirectory. It
 * walks the files newest first, skips hidden and system files, and stores each one under its path
 * relative to the folder, so subfolders such as extension/ keep their layout. It stops after the
 * file that brings the uncompressed total to the size limit. A file that cannot be read is
 * recorded as an error and counted as skipped instead of failing the run. A missing folder yields
 * empty bytes and an Error text.
 */
using System.IO.Compression;
using IxraRia.Common.Logging;
using ILogger = IxraRia.Common.Logging.ILogger;

namespace IxraRia.Application.Feedback.Logs;

internal static class LogsZipper
{
    /// <summary>
    /// Zips *.log files of the folder. Used for app logs.
    /// </summary>
    public static Task<LogsZipResult> ZipLogFiles(
        string folderPath,
        long totalSizeLimit,
        SearchOption searchOption,
        ILogger? logger = null)
    {
        return ZipDirectory(folderPath, "*.log", searchOption, totalSizeLimit, logger);
    }

    /// <summary>
    /// Zips all files of the folder. Used for ProgramData.
    /// </summary>
    public static Task<LogsZipResult> ZipFolder(string folderPath, long totalSizeLimit, ILogger? logger = null)
    {
        return ZipDirectory(folderPath, "*", SearchOption.AllDirectories, totalSizeLimit, logger);
    }

    /// <summary>
    /// The limit counts source file lengths, not compressed size, and is checked only after a file
    /// is added. So with a 25 MB limit and files of 20 MB and 10 MB, both go in (30 MB) before the
    /// loop stops.
    /// </summary>
    private static async Task<LogsZipResult> ZipDirectory(
        string folderPath,
        string searchPattern,
        SearchOption searchOption,
        long totalSizeLimit,
        ILogger? logger)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        var added = new List<string>();
        var errors = new List<string>();
        long totalAdded = 0;
        int skipped = 0;

        // Starts at no more than 8 MB and grows as needed. For a 500 MB limit that is 8 MB, and
        // for a 1 MB limit it is 1 MB.
        var memoryStream = new MemoryStream(capacity: (int)Math.Min(totalSizeLimit, 8 * 1024 * 1024));

        try
        {
            // leaveOpen keeps the stream usable after the archive is disposed. Disposing the
            // archive is what writes the zip's central directory, so the bytes are read only after
            // this block ends.
            using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                var directoryInfo = new DirectoryInfo(folderPath);

                // Returns before any entry is created. The finally block still disposes the
                // stream.
                if (!directoryInfo.Exists)
                {
                    return new LogsZipResult
                    {
                        ZipData = Array.Empty<byte>(),
                        Summary = new LogsCollectionSummary
                        {
                            FilesAdded = 0,
                            FilesSkipped = 0,
                            Files = added,
                            Errors = errors,
                            TotalSize = "0 KB",
                            Error = $"Folder not found: {folderPath}"
                        },
                        Duration = stopwatch.Elapsed
                    };
                }

                // Keep newest files first.
                var files = searchOption == SearchOption.TopDirectoryOnly
                    ? directoryInfo.EnumerateFiles(searchPattern, SearchOption.TopDirectoryOnly)
                        .OrderByDescending(x => x.LastWriteTimeUtc)
                    : directoryInfo.EnumerateFiles(searchPattern, SearchOption.AllDirectories)
                        .OrderByDescending(x => x.LastWriteTimeUtc);

                // Newest first means that when the limit is hit, the older files are the ones left
                // out.
                foreach (var fileInfo in files)
                {
                    try
                    {
                        // Hidden and system files are passed over silently. They count neither as
                        // added nor as skipped.
                        if ((fileInfo.Attributes & FileAttributes.System) == FileAttributes.System ||
                            (fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                        {
                            continue;
                        }

                        // For example, C:\Logs\extension\a.log under C:\Logs becomes
                        // extension\a.log.
                        var entryName = Path.GetRelativePath(folderPath, fileInfo.FullName);

                        var zipEntry = zip.CreateEntry(entryName, CompressionLevel.Fastest);

                        try
                        {
                            zipEntry.LastWriteTime = fileInfo.LastWriteTime;
                        }
                        catch
                        {
                            // ignore unsupported timestamps
                        }

                        // Sharing ReadWrite and Delete lets the zipper read log files that another
                        // writer still holds open.
                        using var source = new FileStream(
                            fileInfo.FullName,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete,
                            bufferSize: 64 * 1024,
                            useAsync: true);

                        using var destination = zipEntry.Open();

                        await source.CopyToAsync(destination);

                        // fileInfo.Length was captured during enumeration, so a file that grows
                        // while being copied is counted at its earlier size.
                        totalAdded += fileInfo.Length;
                        added.Add(entryName);

                        if (totalAdded >= totalSizeLimit)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // Each failure is recorded with the file's full path, and the loop moves
                        // on to the next file.
                        errors.Add($"{fileInfo.FullName}: {ex.Message}");
                        skipped++;
                        logger?.Warn(ex, $"Failed to add file to zip archive: {fileInfo.FullName}");
                    }
                }
            }

            // ToArray copies the finished archive out before the finally block disposes the
            // stream.
            var zipData = memoryStream.ToArray();

            stopwatch.Stop();

            // TotalSize is the compressed size. For example, 1536 bytes gives "1.5 KB", with the
            // number formatted in the current culture.
            var summary = new LogsCollectionSummary
            {
                FilesAdded = added.Count,
                FilesSkipped = skipped,
                Files = added,
                Errors = errors,
                TotalSize = Math.Round(zipData.Length / 1024.0, 2) + " KB"
            };

            return new LogsZipResult
            {
                ZipData = zipData,
                Summary = summary,
                Duration = stopwatch.Elapsed
            };
        }
        finally
        {
            await memoryStream.DisposeAsync();
        }
    }
}
