/*
 * Answers Dokan directory-listing requests from the local file tree. FindFiles looks up the
 * directory and records the listing with the enumeration monitor. It then either blocks on a first
 * child sync or schedules a background resync. Next it reads the children, filters them by an
 * optional wildcard pattern and turns each into a FileInformation. A timeout while waiting for the
 * first sync becomes IoTimeout. Other failures are logged with the caller's process name and
 * converted to an NtStatus.
 */
using DokanNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxraRia.Common.Diagnostics;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Win.Application.FileSystem.Diagnostics;
using IxraRia.Drive.Win.Application.FileSystem.Extensions;
using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.TreeReadWrite;

public class HandlerListDirectory(
    IFileTree fileTree,
    IIncomeSyncService incomeSync,
    IDirectoryResyncScheduler resyncScheduler,
    IDriveEnumerationMonitor enumerationMonitor,
    IProcessInfoResolver processInfoResolver)
    : FileOperationHandlerBase(fileTree)
{
    public virtual NtStatus FindFiles(string path, int processId, out IList<FileInformation> files, string? searchPattern = null)
    {
        // This is assigned before the try, so every failure return hands back an empty list rather
        // than null.
        files = new List<FileInformation>();

        try
        {
            if (!FileTree.TryGetDirectory(path, out var directory))
            {
                Logger.Info("Directory not found", path);
                return NtStatus.ObjectNameNotFound;
            }

            // Never synced → block on a sync. Already synced → answer from the cache
            // and let the resync scheduler refresh it in the background.
            var neverSynced = directory.CloudTreeUpdatedAt == default;
            enumerationMonitor.RecordListing(processId, path, searchPattern, neverSynced);
            if (neverSynced)
            {
                // The directory is marked as enumerated before the blocking sync starts. The sync
                // runs inside the Dokan callback budget, so a first sync that runs too long ends
                // in the TimeoutException handler below.
                resyncScheduler.MarkEnumerated(directory);
                DokanCallbackBudget.RunSyncWithinDokanTimeout(incomeSync.SyncChildren(directory));
            }
            else
                resyncScheduler.Schedule(directory);

            var children = FileTree.GetChildren(path);

            // A null or empty pattern skips filtering and returns every child.
            if (!string.IsNullOrEmpty(searchPattern))
            {
                children = children
                    .Where(node => MatchesSearchPattern(node.Name, searchPattern))
                    .ToList();
            }

            foreach (var node in children)
            {
                var fileInfo = CreateFileInformation(node);
                files.Add(fileInfo);
            }
            
            Logger.Trace("Directory listing completed", new
            {
                path,
                totalCount = files.Count,
                nodes = files.Select(f => new { f.FileName, f.Attributes}).ToList()
            });

            return NtStatus.Success;
        }
        catch (TimeoutException exception)
        {
            // Cold enumeration gave up waiting for the directory's first sync.
            // Log as a warning and report a timeout instead of an error.
            var caller = Caller(processId);
            Logger.Warn(exception, "Listing gave up waiting for the directory's first sync", path, searchPattern, caller);
            return NtStatus.IoTimeout;
        }
        catch (Exception ex)
        {
            var caller = Caller(processId);
            Logger.Error(ex, "Error listing directory", path, searchPattern, caller);
            return ex.Convert();
        }
    }

    /// <summary>
    /// Pairs the process id with its resolved name, so failure logs show which program issued the
    /// listing.
    /// </summary>
    private DokanCaller Caller(int processId) => new(processId, processInfoResolver.GetProcessName(processId));

    /// <summary>
    /// Name, times and size come from the node's metadata, while the attributes come from
    /// ToReportedAttributes on the node itself.
    /// </summary>
    private FileInformation CreateFileInformation(IFileNode node)
    {
        var metadata = node.GetMetadata();

        return new FileInformation
        {
            FileName = metadata.Name,
            Attributes = node.ToReportedAttributes(),
            CreationTime = metadata.CreationTime,
            LastAccessTime = metadata.LastAccessTime,
            LastWriteTime = metadata.LastWriteTime,
            Length = metadata.Size,
        };
    }

    private bool MatchesSearchPattern(string fileName, string searchPattern)
    {
        // Regex.Escape turns the wildcards into \* and \?, which are then swapped for .* and .
        // respectively. The anchors force a whole-name match. For example, "*.txt" becomes
        // ^.*\.txt$, which matches "Notes.TXT" because matching ignores case, but does not match
        // "a.txt.bak".
        string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(searchPattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        return System.Text.RegularExpressions.Regex.IsMatch(fileName, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
