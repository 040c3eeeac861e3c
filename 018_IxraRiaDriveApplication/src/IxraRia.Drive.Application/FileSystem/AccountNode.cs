using System.Diagnostics;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.FileSystem;

/// <summary>
/// The abstract account directory. This might be local action directory or cloud account directory. 
/// </summary>
public abstract class AccountNode : DirectoryNode
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private IAccountRootProvider _accountRootProvider;

    protected AccountNode(string path, IAccountRootProvider accountRootProvider)
        : base(path, DirectoryKind.AccountRoot)
    {
        _accountRootProvider = accountRootProvider;
        IsAccountRoot = true;
    }

    /// <summary>
    /// Root should not be empty for persistent accounts, it's synchronized from cloud.
    /// Local root should be empty during sync session, actions would be added to root by file system watchers and search.
    /// </summary>
    public override async Task EnsureNodeLoadedAsync(IFileTree fileTree)
    {
        var directory = await _accountRootProvider.GetAsync(AccountId);
        if (!CloudId.HasValue && directory != null) fileTree.SetCloudId(this, directory.Id);
        DirectoryClientAccess = directory?.DirectoryClientAccess;
    }
}
