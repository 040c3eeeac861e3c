/*
 * Turns drive-view changes into Dokan shell notifications for the mounted volume. Announce reads
 * the volume from the shared binding and returns without posting anything while none is bound. It
 * then posts each change on its own, so one failure is logged as a warning and the remaining
 * changes still go out. Each change's tree path is prefixed with the configured mount point, and
 * its kind selects a create, delete, update or rename notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DokanNet;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

namespace IxraRia.Drive.Win.Application.FileSystem.Notifications;

/// <summary>
/// Posts the content-change notifications for the mounted volume, mapping every change to the
/// matching Dokan notification.
/// </summary>
public sealed class DokanDriveViewNotifier : IDriveViewNotifier
{
    private readonly DokanVolumeBinding _volume;
    private readonly WinDriveConfig _config;
    
    private readonly ILogger _logger 
        = LogManager.GetLogger();

    public DokanDriveViewNotifier(DokanVolumeBinding volume, WinDriveConfig config)
    {
        _volume = volume;
        _config = config;
    }

    public void Announce(IReadOnlyList<DriveViewChange> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);

        // No volume yet: the very first listing scan runs before DokanCreateFileSystem returns
        // the instance, and that scan is exactly what would need announcing
        if (_volume.Current is not { } volume) return;

        foreach (var change in changes)
        {
            try
            {
                // Exceptions thrown for an unknown kind or for a rename without its origin land in
                // this catch, so that change is skipped.
                Announce(volume, change);
            }
            catch (Exception ex)
            {
                _logger.Warn(
                    ex,
                    "Failed to notify the shell of a change",
                    change.Kind, change.Path);
            }
        }
    }

    private static bool IsInSameDirectory(string previousPath, string path)
    {
        static string? GetDirectory(string filePath) => Path.GetDirectoryName(filePath);

        // The comparison ignores case. The result tells Dokan whether a rename stays in one
        // folder; for example, X:\a\old.txt to X:\a\new.txt gives X:\a on both sides.
        return string.Equals(GetDirectory(previousPath), GetDirectory(path),
            StringComparison.OrdinalIgnoreCase);
    }

    private void Announce(DokanInstance volume, DriveViewChange change)
    {
        var path = ToMountedPath(change.Path);

        // Every Dokan call returns whether the notification was posted, and a rename returns the
        // result of NotifyRenamed.
        var posted = change.Kind switch
        {
            DriveViewChangeKind.Appeared
                => Dokan.Notify.Create(volume, path, change.IsDirectory),
            DriveViewChangeKind.Vanished
                => Dokan.Notify.Delete(volume, path, change.IsDirectory),
            DriveViewChangeKind.Updated
                => Dokan.Notify.Update(volume, path),
            DriveViewChangeKind.Renamed
                => NotifyRenamed(volume, change, path),
            _ => throw new ArgumentOutOfRangeException(nameof(change), change.Kind,
                "Unknown change kind."),
        };

        // A refused notification is only logged at debug level and is not raised as an error.
        if (!posted)
        {
            _logger.Debug(
                "The shell did not take a change notification",
                change.Kind, path);
        }
    }

    private bool NotifyRenamed(DokanInstance volume, DriveViewChange change, string path)
    {
        if (change.PreviousPath is null)
            throw new ArgumentException("A renamed entry must carry where it came from.", nameof(change));

        // Both paths are mapped the same way before comparing directories, so the same-folder test
        // sees the mounted spellings.
        var previousPath = ToMountedPath(change.PreviousPath);

        return Dokan.Notify.Rename(
            volume,
            previousPath,
            path,
            change.IsDirectory,
            IsInSameDirectory(previousPath, path));
    }

    /// <summary>
    /// The notification API addresses paths by their mounted form, while the FileTree addresses
    /// them without the drive letter - the two spellings meet only here
    /// </summary>
    private string ToMountedPath(string path)
    {
        // Trimming avoids a doubled separator. For example, mount point X:\ trims to X:, so
        // \docs\a.txt becomes X:\docs\a.txt, and docs\a.txt gets the separator added, giving the
        // same result.
        var mountRoot = _config.MountPoint.TrimEnd(Path.DirectorySeparatorChar);

        return path.StartsWith(Path.DirectorySeparatorChar)
            ? mountRoot + path
            : mountRoot + Path.DirectorySeparatorChar + path;
    }
}
