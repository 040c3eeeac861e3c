using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Compares the loaded local tree nodes against the enumerated cloud nodes of a directory
/// </summary>
internal sealed class SyncSet<TLocal, TCloud>
    where TLocal : IFileNode
    where TCloud : IFile
{
    private readonly IReadOnlyList<TLocal> _localNodes;
    private readonly IReadOnlyList<TCloud> _cloudNodes;

    public SyncSet(IReadOnlyList<TLocal> localNodes, IReadOnlyList<TCloud> cloudNodes)
    {
        _localNodes = localNodes;
        _cloudNodes = cloudNodes;
    }

    public IReadOnlyList<TLocal> GetLocalOnly()
    {
        // Local items without cloud counterpart (not indexed or Id not assigned) are always treated as local-only.
        return _localNodes
            .Where(ln => _cloudNodes.All(cn => cn.Id != ln.CloudId))
            .ToList();
    }

    public IReadOnlyList<TCloud> GetCloudOnly()
    {
        return _cloudNodes
            .Where(cn => _localNodes.All(ln => ln.CloudId != cn.Id))
            .ToList();
    }

    public IReadOnlyList<(TLocal local, TCloud cloud)> GetIntersection()
    {
        // GroupJoin gives a null CloudId no matches, and FirstOrDefault keeps only the first cloud
        // node when several share an Id.
        return _localNodes
            .GroupJoin(
                _cloudNodes,
                local => local.CloudId,
                cloud => (long?)cloud.Id,
                static (local, matches) => new { local, cloud = matches.FirstOrDefault() })
            .Where(pair => pair.cloud is not null)
            .Select(pair => (pair.local, pair.cloud!))
            .ToList();
    }
}
