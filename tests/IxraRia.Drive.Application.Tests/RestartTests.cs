using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxraRia.Common.Crypto;
using IxraRia.Application;
using IxraRia.Application.Interfaces;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Migration;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using static IxraRia.Drive.Application.Tests.DriveFixture;

namespace IxraRia.Drive.Application.Tests;

[Collection(DriveCollection.Name)]
public class RestartTests(DriveFixture fixture)
{
    [Fact]
    public async Task The_tree_and_pending_changes_survive_a_restart()
    {
        var folder = await NewFolder(Unique("Survives"));
        var document = await NewDocument(folder, "Kept.txt", "kept"u8.ToArray());
        await Get<IOutcomeSyncService>().PauseAsync();
        var renamed = Unique("Renamed offline");
        Relocate(folder, Shared + "/" + renamed, ChangeTypes.Renamed);

        await fixture.RestartAsync();

        Assert.True(Tree.TryGetDocument(document.LocalId, out var kept));
        Assert.Equal((Shared + "/" + renamed + "/Kept.txt", document.CloudId), (kept.Path, kept.CloudId));
        var content = new byte[16];
        kept.ReadContent(content, 0, out var bytesRead);
        Assert.Equal("kept"u8.ToArray(), content[..bytesRead]);
        await Until(() => fixture.Server.State.Folders.Single(f => f.Id == folder.CloudId).Name == renamed);
        await Until(() => Tree.GetNode(folder.LocalId)?.LocalChanges == ChangeTypes.None);
    }

    [Fact]
    public async Task A_legacy_storage_layout_is_migrated_once()
    {
        var legacyFolder = Path.Combine(ApplicationContext.AppData.AppFolder, "fs");
        var layout = LegacyDriveLayout.Create(legacyFolder, "Old Firm", "42");
        Directory.CreateDirectory(layout.BlobsFolder);
        Directory.CreateDirectory(layout.CommitsFolder);
        var hydrated = new TestDocumentNode("/Alder Holdings LLC/Shared with client/Engagement letter.txt", Get<IDocumentVersionStore>())
        {
            LocalId = Guid.NewGuid(), CloudId = 8001, CloudParentId = 7002, AccountId = 5001,
        };
        new EncryptedFileTreeStorage(layout.TreeFilePath, new TestTreeJsonConverter(null!, null!, null!))
            .Write(new Dictionary<string, IFileNode> { [hydrated.Path] = hydrated });
        File.WriteAllText(Path.Combine(layout.BlobsFolder, hydrated.LocalId.ToString()), "hydrated before");
        var outcomeCopy = Path.Combine(layout.OutcomeFolder, "upload copy");
        File.WriteAllText(outcomeCopy, "waiting to upload");
        var upload = new LocalChange
        {
            Type = ChangeTypes.Content, Name = "Upload.txt", AccountId = 5001, CloudParentId = 7002, IsDocument = true,
            NodePath = "/Alder Holdings LLC/Shared with client/Upload.txt", LocalId = Guid.NewGuid(), BlobPath = outcomeCopy,
        };
        File.WriteAllText(Path.Combine(layout.CommitsFolder, upload.ChangeId.ToString()), JsonConvert.SerializeObject(upload));

        await fixture.RestartAsync(); // the start's MigrateStorage step

        Assert.False(Directory.Exists(legacyFolder));
        var settings = DriveApplicationSettings.ForFirmUser(ApplicationContext.FirmUserStorage.RootFolder, "Old Firm", "42");
        var versions = new DocumentVersionStore(settings, TimeProvider.System, new VersionRetentionPolicy(),
            new DocumentTrash(settings, TimeProvider.System));
        Assert.Equal("hydrated before", File.ReadAllText(versions.GetCurrentVersionPath(hydrated.LocalId)!));
        var migrated = Assert.Single(new LocalChangeRepository(new CommitService(settings)).GetAll());
        Assert.Equal((upload.ChangeId, "waiting to upload"), (migrated.ChangeId, File.ReadAllText(migrated.BlobPath!)));
        Assert.Contains(new TreeIdentitySnapshotStore(settings).TryLoad()!.Nodes, n => n.LocalId == hydrated.LocalId && n.CloudId == 8001);

        Get<ILegacyStorageMigrationService>().RunIfNeeded();
        Assert.Single(versions.GetVersions(hydrated.LocalId));
    }

    [Fact]
    public async Task A_tree_written_under_another_scheme_is_rebuilt_keeping_its_identities()
    {
        var folder = await NewFolder(Unique("Rebuilt"));
        var document = await NewDocument(folder, "Identity.txt", "same bytes"u8.ToArray());
        var treeFile = Get<DriveApplicationSettings>().TreeFilePath;
        await Tree.WhenIdleAsync();

        await fixture.RestartAsync(whileStopped: () =>
        {
            var json = JObject.Parse(EncryptedFileTreeStorage.ReadRawJson(treeFile)!);
            json["Version"] = 8;
            TextFileEncryptor.EncryptToFile(treeFile, json.ToString(), "FileTree");
        });

        Assert.False(Tree.Exists(document.LocalId));
        await SyncedDirectory(folder.Path);
        Assert.True(Tree.TryGetDocument(document.CloudId!.Value, out var rebuilt));
        Assert.Equal(document.LocalId, rebuilt.LocalId);
        Assert.False(rebuilt.NeedsRetrieveContent());
    }
}
