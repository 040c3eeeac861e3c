/*
 * Turns a cloud document or directory id into a path under the drive root, plus a directory flag.
 * It looks the node up in the local file tree. If the node is absent, it asks the income sync
 * service to sync the missing directory path and then looks again. A node that is still missing
 * after the sync, or any exception, yields null.
 */
using IxraRia.Application.Exceptions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services;

public sealed class DriveEntryInfoResolver : IDriveEntryInfoResolver
{
    private readonly IFileTree _fileTree;
    private readonly IIncomeSyncService _incomeSyncService;
    private readonly IDriveService _driveService;
    private readonly ILogger _logger = LogManager.GetLogger();

    public DriveEntryInfoResolver(IFileTree fileTree, IIncomeSyncService incomeSyncService, IDriveService driveService)
    {
        _fileTree = fileTree;
        _incomeSyncService = incomeSyncService;
        _driveService = driveService;
    }

    public async Task<IDriveEntryInfo?> ResolveDocument(long accountId, long directoryId, long documentId)
    {
        var node = await GetNode(documentId, directoryId, accountId, false);
        // The two strings are concatenated with no separator added: DrivePath "R" and node path
        // "/a" give "R/a".
        return node != null ? new DriveEntryInfo($"{_driveService.DrivePath}{node.Path}", node.IsDirectory) : null;
    }

    public async Task<IDriveEntryInfo?> ResolveDirectory(long accountId, long directoryId)
    {
        // A directory passes its own id as both the node id and the directory to sync.
        var node = await GetNode(directoryId, directoryId, accountId, true);
        return node != null ? new DriveEntryInfo($"{_driveService.DrivePath}{node.Path}", node.IsDirectory) : null;
    }

    private async Task<IFileNode?> GetNode(long cloudId, long directoryId, long accountId, bool isDirectory)
    {
        IFileNode? node = null;

        try
        {
            // GetNode on the tree is synchronous; Task.FromResult only wraps its result.
            node = await Task.FromResult(_fileTree.GetNode(cloudId, isDirectory));

            if (node == null)
            {
                // the node is not in the local tree yet, so sync the path first
                await _incomeSyncService.SyncMissingDirectoryPathAsync(accountId, directoryId, cloudId, isDirectory);

                // Second attempt to fetch node
                node = await Task.FromResult(_fileTree.GetNode(cloudId, isDirectory));
            }
        }
        catch (Exception ex)
        {
            // node is only non-null once the first lookup has succeeded, and nothing after that
            // can throw, so on any exception the caller gets null.
            _logger.LogGenericException(ex, $"Error while loading node data for acc: {accountId}, dir: {directoryId}, nodeId: {cloudId}");
        }

        return node;
    }
}
