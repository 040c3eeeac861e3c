/*
 * Creates Windows file tree nodes either from cloud entities or from local paths, and sets their
 * Windows file attributes. Documents and directories go through BuildDocument or
 * BuildDirectoryAsync, which give a fresh LocalId, copy the parent's cloud and account ids and
 * stamp the current time. The cloud overloads then lay cloud metadata on top. For a cloud id seen
 * before, the identity recovery service supplies the earlier LocalId so local identity survives a
 * rebuild. Sealed cloud items and Empty or Year directories get ReadOnly, and roots become
 * read-only system directories.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Common.Extensions;
using IxraRia.Drive.Application;
using IxraRia.Drive.Application.Extensions;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Win.Application.FileSystem.Nodes;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Win.Application.FileSystem;

public class WinNodeFactory(
    IAccountRootProvider accountRootProvider,
    DriveApplicationSettings driveApplicationSettings,
    IDocumentVersionStore versionStore,
    IBackupService backupService,
    INodeIdentityRecovery nodeIdentityRecovery,
    IFileTree fileTree) : INodeFactory
{
    private readonly IAccountRootProvider _accountRootProvider = accountRootProvider;
    private readonly DriveApplicationSettings _driveApplicationSettings = driveApplicationSettings;
    private readonly IDocumentVersionStore _versionStore = versionStore;
    private readonly IBackupService _backupService = backupService;
    private readonly INodeIdentityRecovery _nodeIdentityRecovery = nodeIdentityRecovery;
    private readonly IFileTree _fileTree = fileTree;

    /// <summary>
    /// The path is the parent path joined with the cloud name. A missing UpdatedAt or CreatedAt
    /// leaves that time at its default value.
    /// </summary>
    public Task<IDocumentNode> CreateDocument(Document cloudNode, DirectoryNode parent)
    {
        var documentNode = BuildDocument(parent.Path.Combine(cloudNode.Name), parent, cloudNode.Id);
        documentNode.SignatureRequest = cloudNode.SignatureRequest;
        documentNode.CloudUpdatedAt = cloudNode.UpdatedAt;
        documentNode.BlobId = cloudNode.BlobSignedId;
        documentNode.ContentState = ContentSyncStates.Synced;

        documentNode.LastWriteTime = cloudNode.UpdatedAt ?? default;
        documentNode.CreationTime = cloudNode.CreatedAt ?? default;
        documentNode.UpdateSizeMetadata(cloudNode.Size);

        documentNode.Attributes = GetDocumentAttributes(cloudNode);

        // A recovered identity replaces the fresh LocalId, so the version store, which is looked
        // up by LocalId, finds the document's earlier versions.
        if (_nodeIdentityRecovery.TryGetIdentity(cloudNode.Id, isDocument: true, out var recoveredIdentity))
        {
            documentNode.LocalId = recoveredIdentity.LocalId;

            // All three must hold: the recorded state matches Synced, the cloud timestamp is
            // unchanged, and the store has a current version for the recovered id.
            if (recoveredIdentity.ContentSyncState == ContentSyncStates.Synced.GetHashCode() &&
                recoveredIdentity.CloudUpdatedAt == cloudNode.UpdatedAt &&
                _versionStore.GetCurrentVersionId(recoveredIdentity.LocalId) != null)
            {
                documentNode.ContentState = ContentSyncStates.Synced;
            }
        }

        return Task.FromResult<IDocumentNode>(documentNode);
    }

    /// <summary>
    /// A locally created document has no cloud id. It takes its cloud parent id and account id from
    /// parent, and its creation time is now.
    /// </summary>
    public Task<IDocumentNode> CreateDocument(string path, DirectoryNode parent)
    {
        var doc = BuildDocument(path, parent);

        return Task.FromResult<IDocumentNode>(doc);
    }

    public async Task<DirectoryNode> CreateDirectory(
        Directory cloudNode,
        DirectoryNode parent,
        DirectoryKind kind)
    {
        var path = parent.Path.Combine(cloudNode.Name);
        var directoryNode = await BuildDirectoryAsync(path, kind, parent, cloudNode.Id);
        directoryNode.CloudParentId = cloudNode.ParentId;
        directoryNode.AccountId = cloudNode.AccountId;
        // Directories recover only their LocalId. Content state is set to Synced whether or not an
        // identity was found.
        if (_nodeIdentityRecovery.TryGetIdentity(cloudNode.Id, isDocument: false, out var recoveredIdentity))
            directoryNode.LocalId = recoveredIdentity.LocalId;

        directoryNode.ContentState = ContentSyncStates.Synced;

        directoryNode.DirectoryClientAccess = cloudNode.DirectoryClientAccess;

        // Attributes are computed again with the cloud entity, so a sealed cloud directory gains
        // ReadOnly here even though BuildDirectoryAsync passed no entity.
        var fileAttributes = GetDirectoryAttributes(cloudNode, kind);

        directoryNode.Attributes = fileAttributes;

        return directoryNode;
    }

    /// <summary>
    /// Without a parent the node gets ReadWrite access, no cloud parent id and account id 0.
    /// </summary>
    public async Task<DirectoryNode> CreateDirectory(string path, DirectoryKind kind, DirectoryNode? parent = null) =>
        await BuildDirectoryAsync(path, kind, parent);

    /// <summary>
    /// Marks the root as unchanged and synced. It then replaces the Directory-only attributes that
    /// Root kind gets from GetDirectoryAttributes. The cast holds because BuildDirectoryAsync
    /// always returns a WinDirectoryNode.
    /// </summary>
    public async Task<DirectoryNode> CreateRoot(string path)
    {
        var localNode = await CreateDirectory(path, DirectoryKind.Root);
        localNode.LocalChanges = ChangeTypes.None;
        localNode.ContentState = ContentSyncStates.Synced;
        ((WinDirectoryNode)localNode).Attributes = GetRootAttributes();
        return localNode;
    }

    public Task<AccountNode> CreateAccountDirectory(Account account)
    {
        // Forbidden characters become underscores and a leading slash is added. Two accounts whose
        // names differ only in forbidden characters therefore map to the same path.
        var path = account.FullName.ReplaceForbiddenChars('_').AddFirstSlash();

        // Account nodes always get a new LocalId; unlike documents and directories, no identity
        // recovery is attempted.
        var node = new WinAccountNode(path, _accountRootProvider)
        {
            AccountId = account.Id,
            CloudUpdatedAt = account.UpdatedAt,
            LocalId = Guid.NewGuid(),
            IsAccountRoot = true,
        };


        node.Attributes = GetAccountDirectoryAttributes();
        // DateTime.Today is local midnight of the current day, not the current time.
        node.CreationTime = DateTime.Today;
        node.ContentState = ContentSyncStates.Synced;

        return Task.FromResult<AccountNode>(node);
    }

    public async Task<IDirectoryNode> CreateRoot()
    {
        // The root path is the platform separator, which is a backslash on Windows. IsRoot is set
        // only in this overload, not in CreateRoot(string).
        var root = await CreateRoot(Path.DirectorySeparatorChar.ToString());
        root.IsRoot = true;
        ((WinDirectoryNode)root).Attributes = GetRootAttributes();
        return root;
    }

    private static FileAttributes GetDocumentAttributes(Document? cloudDoc)
    {
        // A sealed document adds ReadOnly. A null document keeps Archive and Normal only.
        FileAttributes attributes = FileAttributes.Archive | FileAttributes.Normal;

        if (cloudDoc != null)
        {
            if (cloudDoc.IsSealed)
                attributes = attributes | FileAttributes.ReadOnly;
        }

        return attributes;
    }

    private static FileAttributes GetDirectoryAttributes(Directory? cloudDir, DirectoryKind kind)
    {
        var attributes = FileAttributes.Directory;

        // Example: a Year directory ends up as Directory, ReadOnly and System, while an unsealed
        // Default directory is just Directory. A sealed Default directory is Directory and
        // ReadOnly, without System.
        if ((cloudDir?.IsSealed ?? false) || kind is DirectoryKind.Empty or DirectoryKind.Year)
            attributes = attributes | FileAttributes.ReadOnly;

        switch (kind)
        {
            case DirectoryKind.Empty:
            case DirectoryKind.Year:
                attributes = attributes | FileAttributes.System;
                break;
        }

        return attributes;
    }

    private static FileAttributes GetRootAttributes() =>
        FileAttributes.ReadOnly | FileAttributes.System | FileAttributes.Directory;

    private static FileAttributes GetAccountDirectoryAttributes() =>
        FileAttributes.ReadOnly | FileAttributes.Directory;

    /// <summary>
    /// CreateDocument from a cloud entity overwrites these attributes, so only locally created
    /// documents keep this fixed set.
    /// </summary>
    private WinDocumentNode BuildDocument(string path, DirectoryNode parent, long? cloudId = null)
    {
        var node = new WinDocumentNode(path, _versionStore, _backupService)
        {
            LocalId = Guid.NewGuid(),
            CloudId = cloudId,
            CloudParentId = parent.CloudId,
            AccountId = parent.AccountId,
            Attributes = FileAttributes.Archive | FileAttributes.Normal,
            CreationTime = DateTime.Now,
            SignatureRequest = null,
        };

        return node;
    }

    /// <summary>
    /// Init dir for local creation <br/>
    /// Init while sync before creation <br/>
    /// Used in factory and for sync<br/>
    /// </summary>
    private async Task<WinDirectoryNode> BuildDirectoryAsync(string path,
        DirectoryKind kind, DirectoryNode? parent, long? cloudId = null)
    {
        // Only an account-root parent is loaded first; any other parent is used in its current
        // state.
        if (parent is { IsAccountRoot: true })
        {
            // WHY: account root lazy enumeration must be awaited before attaching a hierarchy
            // WHY: synthetic child would become the account's only visible subtree on mount
            await parent.EnsureNodeLoadedAsync(_fileTree);
        }

        // Access is inherited from the parent, or ReadWrite without one. No cloud entity is passed
        // for the attributes, so they depend on kind alone.
        var node = new WinDirectoryNode(
            path,
            kind,
            parent?.DirectoryClientAccess ?? FolderClientAccess.ReadWrite)
        {
            LocalId = Guid.NewGuid(),
            CloudId = cloudId,
            CloudParentId = parent?.CloudId,
            AccountId = parent?.AccountId ?? 0L,
            Attributes = GetDirectoryAttributes(null!, kind),
            CreationTime = DateTime.Now,
        };

        return node;
    }
}
