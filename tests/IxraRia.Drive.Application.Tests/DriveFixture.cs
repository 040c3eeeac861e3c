using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Extensions;
using IxraRia.Domain.ApiArgs;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Application.Services.Versions;
using IxraRia.TestSupport;

namespace IxraRia.Drive.Application.Tests;

/// <summary>
/// The stand-in server and the services built as the program builds them (<see cref="StandInAppFixture"/>): the
/// configuration, application and drive dependency configs with the test drive head (<see cref="TestDriveDependencyConfig"/>),
/// the release feed and the remote configuration read from the stand-in. The application is started, signed in,
/// and the drive engine started as the drive's mount starts it.
/// </summary>
public sealed class DriveFixture() : StandInAppFixture("drive")
{
    public const string Alder = "/Alder Holdings LLC";
    public const string Shared = Alder + "/Shared with client";

    protected override IEnumerable<IDependencyConfig> Configs => [new DriveApplicationDependencyConfig(), new TestDriveDependencyConfig()];

    protected override IEnumerable<ServiceDescriptor> Replacements =>
    [
        .. StandInFeeds(),
        // The outcome worker's own tunable: changes are handed on after 0.2 s of quiet instead of 5 s.
        ServiceDescriptor.Scoped<IOutcomeSyncWorker>(x => new OutcomeSyncWorker(
            x.GetRequiredService<IChangesProcessingWorker>(), TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30))),
    ];

    public static IFileTree Tree => Get<IFileTree>();

    /// <summary>The directory at the path, its children and those of the directories above it synced from the server.</summary>
    public static async Task<DirectoryNode> SyncedDirectory(string path)
    {
        DirectoryNode? directory = null;
        foreach (var step in path.GetParentDirectories().Skip(1).Append(path))
        {
            await Until(() => Tree.TryGetDirectory(step, out directory));
            await Get<IIncomeSyncService>().SyncChildren(directory!);
        }

        return directory!;
    }

    public byte[] ServerBytes(long documentId) =>
        Server.State.BlobById(Server.State.Docs.Single(d => d.Id == documentId).BlobId).Data!;

    public static string Unique(string name) => $"{name} {Guid.NewGuid().ToString("N")[..6]}";

    /// <summary>A folder made in the drive (the head's create of a directory), pushed to the server.</summary>
    public static async Task<DirectoryNode> NewFolder(string name, string parentPath = Shared)
    {
        var parent = await SyncedDirectory(parentPath);
        var folder = await Get<INodeFactory>().CreateDirectory(parentPath + "/" + name, DirectoryKind.Default, parent);
        Tree.AddOrUpdate(folder);
        folder.LocalChanges |= ChangeTypes.Created;
        Get<IOutcomeSyncService>().SendToSync(folder, ChangeTypes.Created);
        await Until(() => folder.CloudId != null);
        return folder;
    }

    /// <summary>A document made in the drive and written (the head's create, write and close), pushed to the server.</summary>
    public static async Task<IDocumentNode> NewDocument(DirectoryNode folder, string name, byte[] content)
    {
        var outcome = Get<IOutcomeSyncService>();
        var document = await Get<INodeFactory>().CreateDocument(folder.Path + "/" + name, folder);
        document.BeginContent();
        Tree.AddOrUpdate(document);
        document.LocalChanges |= ChangeTypes.Created;
        outcome.SendToSync(document, ChangeTypes.Created);

        using (Get<FileLocker>().WriteLock(document))
        {
            document.WriteContent(content, 0, out _);
            Assert.NotNull(document.Flush());
            document.ReleaseStagingHandle();
            document.LocalChanges |= ChangeTypes.Content;
            outcome.SendToSync(document, ChangeTypes.Content);
        }

        await Until(() => document.CloudId != null && document.LocalChanges == ChangeTypes.None);
        return document;
    }

    /// <summary>A rename or move in the drive (the head's move of a file).</summary>
    public static void Relocate(IFileNode node, string newPath, ChangeTypes change)
    {
        using (Get<FileLocker>().WriteLock(node))
        {
            Tree.Rename(node.Path, newPath);
            node.LocalChanges |= change;
            Get<IOutcomeSyncService>().SendToSync(node, change);
        }
    }

    /// <summary>A delete in the drive (the head's delete of a file or folder).</summary>
    public static void Delete(IFileNode node)
    {
        using (Get<FileLocker>().WriteLock(node))
        {
            if (node.IsDocument)
                Tree.RemoveDocument(node.Path, TrashReason.DeletedLocally);
            else
                Tree.RemoveDirectory(node.Path, TrashReason.DeletedLocally);
            node.LocalChanges |= ChangeTypes.Deleted;
            Get<IOutcomeSyncService>().SendToSync(node, ChangeTypes.Deleted);
        }
    }

    protected override async Task StartAsync()
    {
        await base.StartAsync();

        Assert.True(await Get<ILoginService>().LogIn(new LoginArgs(Email, Password, 3600, null!)));
        await Until(() => LoginScope.TryGet<IAccountsService>(out _));
        Mount();
        await Until(() => Tree.DirectoryExists(Alder));
    }

    /// <summary>What the drive's mount does before the file system is served (the Windows head's Mounted callback).</summary>
    private static void Mount()
    {
        var root = Get<INodeFactory>().CreateRoot().GetAwaiter().GetResult();
        Tree.AddOrUpdate(root);
        var maintenance = Get<IVersionStoreMaintenanceService>();
        maintenance.SweepInterruptedWrites();
        maintenance.CompletePendingSeals();
        Get<IIncomeSyncService>().Run();
        Get<IDirectoryResyncScheduler>().Start();
        _ = Get<IOutcomeSyncService>().Run().ContinueWith(_ => maintenance.RunStartupPass(), TaskScheduler.Default);
        maintenance.StartPeriodic();
    }
}

[CollectionDefinition(Name)]
public sealed class DriveCollection : ICollectionFixture<DriveFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "Drive";
}
