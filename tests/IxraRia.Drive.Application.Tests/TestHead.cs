using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.Tests;

// The drive head of the tests. The program's head (the Windows drive, 010) registers its concrete nodes, node factory,
// tree converter and drive service on top of the drive's config; these are the smallest of each, in its image.

public sealed class TestDocumentNode(string path, IDocumentVersionStore versionStore, IBackupService? backupService = null)
    : DocumentNode(path, versionStore, backupService)
{
    public override bool IsSyncable { get; } = true;
}

public sealed class TestDirectoryNode(string path, DirectoryKind kind = DirectoryKind.Default, FolderClientAccess? clientAccess = null)
    : DirectoryNode(path, kind, clientAccess);

public sealed class TestAccountNode(string path, IAccountRootProvider accountRootProvider) : AccountNode(path, accountRootProvider)
{
    public override bool IsSyncable { get; } = false;
}

public sealed class TestNodeFactory(
    IAccountRootProvider accountRootProvider,
    IDocumentVersionStore versionStore,
    IBackupService backupService,
    INodeIdentityRecovery nodeIdentityRecovery,
    IFileTree fileTree) : INodeFactory
{
    public Task<IDocumentNode> CreateDocument(Document cloudNode, DirectoryNode parent)
    {
        var node = Document(parent.Path.Combine(cloudNode.Name), parent, cloudNode.Id);
        node.SignatureRequest = cloudNode.SignatureRequest;
        node.CloudUpdatedAt = cloudNode.UpdatedAt;
        node.BlobId = cloudNode.BlobSignedId;
        node.ContentState = ContentSyncStates.Synced;
        node.LastWriteTime = cloudNode.UpdatedAt ?? default;
        node.UpdateSizeMetadata(cloudNode.Size);
        if (nodeIdentityRecovery.TryGetIdentity(cloudNode.Id, isDocument: true, out var identity))
            node.LocalId = identity.LocalId;
        return Task.FromResult<IDocumentNode>(node);
    }

    public Task<IDocumentNode> CreateDocument(string path, DirectoryNode parent) =>
        Task.FromResult<IDocumentNode>(Document(path, parent));

    public async Task<DirectoryNode> CreateDirectory(Directory cloudNode, DirectoryNode parent, DirectoryKind kind)
    {
        var node = await Directory(parent.Path.Combine(cloudNode.Name), kind, parent, cloudNode.Id);
        node.CloudParentId = cloudNode.ParentId;
        node.AccountId = cloudNode.AccountId;
        node.ContentState = ContentSyncStates.Synced;
        node.DirectoryClientAccess = cloudNode.DirectoryClientAccess;
        if (nodeIdentityRecovery.TryGetIdentity(cloudNode.Id, isDocument: false, out var identity))
            node.LocalId = identity.LocalId;
        return node;
    }

    public async Task<DirectoryNode> CreateDirectory(string path, DirectoryKind kind, DirectoryNode? parent = null) =>
        await Directory(path, kind, parent);

    public async Task<DirectoryNode> CreateRoot(string path)
    {
        var root = await CreateDirectory(path, DirectoryKind.Root);
        root.ContentState = ContentSyncStates.Synced;
        return root;
    }

    public async Task<IDirectoryNode> CreateRoot()
    {
        var root = await CreateRoot(Path.DirectorySeparatorChar.ToString());
        root.IsRoot = true;
        return root;
    }

    public Task<AccountNode> CreateAccountDirectory(Account account) =>
        Task.FromResult<AccountNode>(new TestAccountNode(account.FullName.ReplaceForbiddenChars('_').AddFirstSlash(), accountRootProvider)
        {
            AccountId = account.Id,
            CloudUpdatedAt = account.UpdatedAt,
            ContentState = ContentSyncStates.Synced,
        });

    private TestDocumentNode Document(string path, DirectoryNode parent, long? cloudId = null) =>
        new(path, versionStore, backupService)
        {
            CloudId = cloudId,
            CloudParentId = parent.CloudId,
            AccountId = parent.AccountId,
        };

    private async Task<TestDirectoryNode> Directory(string path, DirectoryKind kind, DirectoryNode? parent, long? cloudId = null)
    {
        if (parent is { IsAccountRoot: true })
            await parent.EnsureNodeLoadedAsync(fileTree);

        return new TestDirectoryNode(path, kind, parent?.DirectoryClientAccess ?? FolderClientAccess.ReadWrite)
        {
            CloudId = cloudId,
            CloudParentId = parent?.CloudId,
            AccountId = parent?.AccountId ?? 0L,
        };
    }
}

/// <summary>Reads the tree's nodes back as the test nodes, from their <c>IsDocument</c>, <c>IsAccountRoot</c> and <c>Path</c>.</summary>
public sealed class TestTreeJsonConverter(IDocumentVersionStore versionStore, IBackupService backupService, IAccountRootProvider accountRootProvider)
    : JsonConverter
{
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => typeof(IFileNode).IsAssignableFrom(objectType);

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var json = JObject.Load(reader);
        var path = json["Path"]!.ToObject<string>()!;
        IFileNode node = json["IsDocument"]?.ToObject<bool>() == true ? new TestDocumentNode(path, versionStore, backupService)
            : json["IsAccountRoot"]?.ToObject<bool>() == true ? new TestAccountNode(path, accountRootProvider)
            : new TestDirectoryNode(path);
        serializer.Populate(json.CreateReader(), node);
        return node;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();
}

public sealed class TestDriveService : IDriveService
{
    public event EventHandler DriveStateChanged { add { } remove { } }
    public DriveState DriveState { get; } = new DriveConnectedState();
    public bool IsMounted => true;
    public string DrivePath => "/drive";
    public Task MountAsync() => Task.CompletedTask;
    public void Unmount() { }
}

/// <summary>The head's registrations, as the Windows drive's config makes them.</summary>
public sealed class TestDriveDependencyConfig : IDependencyConfig
{
    public IServiceCollection Dependencies { get; } = new ServiceCollection()
        .AddScoped(x => DriveApplicationSettings.ForProfile(x.GetRequiredService<IUserInfo>()).EnsureFoldersExist())
        .AddScoped<FileLocker>()
        .AddScoped<IDriveService, TestDriveService>()
        .AddScoped<INodeFactory, TestNodeFactory>()
        .AddScoped<IFileTree>(x => FileTreeFactory.Create(
            x.GetRequiredService<DriveApplicationSettings>(),
            new TestTreeJsonConverter(x.GetRequiredService<IDocumentVersionStore>(), x.GetRequiredService<IBackupService>(),
                x.GetRequiredService<IAccountRootProvider>()),
            TimeProvider.System,
            x.GetRequiredService<TreeRebuildIdentityCapture>()));
}
