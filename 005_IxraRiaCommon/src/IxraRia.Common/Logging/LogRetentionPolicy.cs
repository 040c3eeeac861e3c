namespace IxraRia.Common.Logging;

/// <summary>
/// Removes the log files that the rolling of the file sinks no longer tracks: those left by earlier runs
/// under other names, and the ones that are not rolled by date.
/// </summary>
internal static class LogRetentionPolicy
{
    /// <summary>How long a log file is kept after its last write; the same as the rolling files keep.</summary>
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(30);

    /// <summary>Deletes the log files in the folder and its subfolders that were last written before the retention period.</summary>
    public static void Apply(string logFolder)
    {
        if (!Directory.Exists(logFolder))
            return;

        var threshold = DateTime.UtcNow - RetentionPeriod;

        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(logFolder, "*.log", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (var file in files)
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < threshold)
                    File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file in use stays until the next start.
            }
        }
    }
}
