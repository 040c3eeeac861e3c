using IxraRia.Common.Logging;
using ILogger = IxraRia.Common.Logging.ILogger;

namespace IxraRia.Application.Feedback.Logs;

/// <summary>
/// Brings the extension's logs (written to the App Group container) into the
/// app's own log folder so the existing bounded collection picks them up.
/// </summary>
public static class ExtensionLogsMirror
{
    // The extension's log folder inside the App Group container, relative to the
    // user's home folder.
    private const string GroupContainerLogsRelativePath = "Library/Group Containers/P75838M2XM.group.com.lannetec.desktop/Logs";
    private const string TargetSubfolderName = "extension";

    /// <summary>
    /// Copies the extension log files (*.log only) into
    /// <c>&lt;appLogFolder&gt;/extension/</c> so they travel with the app's own.
    /// No-op off macOS. A missing or empty source is normal (the extension has
    /// simply not run): no folder is created and the result says so. Copy failures
    /// are reported in the result instead of thrown - an attempted feedback report
    /// must not fail because a sibling process's logs were unreadable.
    /// </summary>
    public static ExtensionLogsMirrorResult CopyIntoAppLogs(string appLogFolder, ILogger? logger)
    {
        // Any platform other than macOS gets the shared NotApplicable result, with no filesystem
        // access.
        if (!OperatingSystem.IsMacOS())
        {
            return ExtensionLogsMirrorResult.NotApplicable;
        }

        var sourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            GroupContainerLogsRelativePath);

        try
        {
            var sourceExists = Directory.Exists(sourceFolder);
            // CopyLogs returns 0 for a missing folder itself. sourceExists is only recorded so the
            // report can tell "not run" from "nothing to copy".
            var filesCopied = CopyLogs(sourceFolder, Path.Combine(appLogFolder, TargetSubfolderName));

            logger?.Debug("Extension logs mirrored into the report set", sourceFolder, sourceExists, filesCopied,
                null, "source", "sourceExists", "copied");

            return new ExtensionLogsMirrorResult
            {
                Applicable = true,
                SourcePath = sourceFolder,
                SourceExists = sourceExists,
                FilesCopied = filesCopied
            };
        }
        catch (Exception ex)
        {
            // Any failure, including one partway through the copy loop, ends here. Files already
            // copied stay in the target folder.
            logger?.Warn(ex, "Extension logs could not be mirrored");
            return new ExtensionLogsMirrorResult
            {
                Applicable = true,
                SourcePath = sourceFolder,
                SourceExists = false,
                FilesCopied = 0
            };
        }
    }

    // *.log only, non-recursive.
    public static int CopyLogs(string sourceDirectory, string targetDirectory)
    {
        // A missing source is normal and creates nothing.
        if (!Directory.Exists(sourceDirectory))
        {
            return 0;
        }

        // Only the top level is read. Subfolders of the extension's log folder are not mirrored.
        var logFiles = Directory.GetFiles(sourceDirectory, "*.log", SearchOption.TopDirectoryOnly);
        if (logFiles.Length == 0)
        {
            return 0;
        }

        // The target is created only once there is at least one file, so an empty source leaves no
        // empty "extension" folder behind.
        Directory.CreateDirectory(targetDirectory);

        var copied = 0;
        foreach (var logFile in logFiles)
        {
            // Overwrite is on, so a repeated report replaces earlier copies that have the same
            // file name instead of failing.
            File.Copy(logFile, Path.Combine(targetDirectory, Path.GetFileName(logFile)), true);
            copied++;
        }

        return copied;
    }
}
