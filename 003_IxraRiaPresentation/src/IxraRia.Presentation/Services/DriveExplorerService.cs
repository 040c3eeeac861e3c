using System.Diagnostics;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Opens cloud documents and folders from the drive in the system's file manager (Explorer, Finder) or their
/// associated application.
/// </summary>
public sealed class DriveExplorerService(IDriveEntryInfoResolver driveEntryInfoResolver) : IDriveExplorerService
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task<bool> OpenDocument(long accountId, long parentDirectoryId, long documentId)
    {
        var entry = await driveEntryInfoResolver.ResolveDocument(accountId, parentDirectoryId, documentId);
        return entry != null && TryStart(new ProcessStartInfo { FileName = entry.Path, UseShellExecute = true });
    }

    public async Task<bool> OpenDocumentLocation(long accountId, long parentDirectoryId, long documentId)
    {
        var entry = await driveEntryInfoResolver.ResolveDocument(accountId, parentDirectoryId, documentId);
        if (entry == null)
        {
            return false;
        }

        // The file manager opens the folder with the document selected where it can.
        if (OperatingSystem.IsWindows())
        {
            return TryStart(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{entry.Path}\"" });
        }

        if (OperatingSystem.IsMacOS())
        {
            return TryStart(new ProcessStartInfo { FileName = "open", ArgumentList = { "-R", entry.Path } });
        }

        return TryStart(new ProcessStartInfo { FileName = Path.GetDirectoryName(entry.Path), UseShellExecute = true });
    }

    public async Task<bool> OpenDirectoryLocation(long accountId, long directoryId)
    {
        var entry = await driveEntryInfoResolver.ResolveDirectory(accountId, directoryId);
        return entry != null && TryStart(new ProcessStartInfo { FileName = entry.Path, UseShellExecute = true });
    }

    private bool TryStart(ProcessStartInfo startInfo)
    {
        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to open the drive entry", startInfo.FileName);
            return false;
        }
    }
}
