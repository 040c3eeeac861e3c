/*
 * Looks up the sync status of one item on the drive by its full path. The path is resolved against
 * the drive's mount path to a relative path, the file tree supplies the node for it, and
 * SyncStatusMapper turns that node into NodeInfo. Every failed lookup step answers null instead of
 * throwing.
 */
using Google.Protobuf.WellKnownTypes;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.External.RpcServer.Generated;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync;

namespace IxraRia.External.RpcServer.RpcHandlers;

public sealed class GetNodeInfoRpcHandler : IRpcHandler
{
    private readonly IDriveService _driveService;
    private readonly IFileTree _fileTree;

    public GetNodeInfoRpcHandler(IDriveService driveService, IFileTree fileTree)
    {
        ArgumentNullException.ThrowIfNull(fileTree);
        _driveService = driveService;
        _fileTree = fileTree;
    }

    public Task<NodeInfo?> GetNodeInfo(string itemPath)
    {
        // A null or empty path throws here rather than answering null.
        ArgumentException.ThrowIfNullOrEmpty(itemPath);

        // Path resolution needs a mount path, so an unmounted drive answers null straight away.
        if (!_driveService.IsMounted)
            return Task.FromResult<NodeInfo?>(null);
        if (!DriveVirtualPathResolver.TryResolve(itemPath, _driveService.DrivePath, out var relativePath))
            return Task.FromResult<NodeInfo?>(null);
        var node = _fileTree.GetNode(relativePath);
        if (node is null)
            return Task.FromResult<NodeInfo?>(null);
        var status = SyncStatusMapper.FromNode(node);
        return Task.FromResult<NodeInfo?>(new NodeInfo(status));
    }
}
