using System.Text;
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Common.DependencyInjection;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Sync.Income.Hydration;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using static IxraRia.Drive.Application.Tests.DriveFixture;

namespace IxraRia.Drive.Application.Tests;

[Collection(DriveCollection.Name)]
public class DriveTests(DriveFixture fixture)
{
    [Fact]
    public void Every_registered_drive_service_resolves_in_a_signed_in_session()
    {
        var scope = ServiceContainer.Scope.ServiceProvider;
        foreach (var serviceType in new DriveApplicationDependencyConfig().Dependencies.Select(d => d.ServiceType).Distinct())
        {
            Assert.NotNull(scope.GetRequiredService(serviceType));
        }
    }

    [Fact]
    public async Task Accounts_appear_as_top_nodes()
    {
        await Until(() => Tree.GetChildren("/").Count >= 28);

        var top = Tree.GetChildren("/");
        Assert.All(top, node => Assert.True(node is AccountNode { IsAccountRoot: true }));
        Assert.Contains(top, node => node.Path == Alder && node.AccountId == 5001);
        Assert.DoesNotContain(top, node => node.AccountId == 6001); // another firm's account
    }

    [Fact]
    public async Task A_folders_children_sync_from_the_server()
    {
        var account = await SyncedDirectory(Alder);
        var shared = await SyncedDirectory(Shared);

        Assert.Equal(7001, account.CloudId);
        Assert.Equal(["Firm documents", "Shared with client"], Tree.GetChildren(Alder).Select(n => n.Name).Order());
        Assert.Subset(Tree.GetChildren(shared.Path).Select(n => n.Name).ToHashSet(),
            new HashSet<string> { "Engagement letter.txt", "Form 1040 2023 (signed).txt", "Organizer" });
        Assert.True(Tree.TryGetDocument(8001L, out var letter));
        Assert.Equal(7002, letter.CloudParentId);
    }

    [Fact]
    public async Task A_documents_content_is_read_by_range_and_matches_the_servers_bytes()
    {
        await SyncedDirectory(Alder);
        await SyncedDirectory(Shared);
        Assert.True(Tree.TryGetDocument(8001L, out var letter));
        var expected = fixture.ServerBytes(8001);

        var buffer = new byte[20];
        var read = await Get<IContentHydrationService>().ReadRangeAsync(letter, 10, buffer);

        Assert.Equal(HydrationReadStatus.Served, read.Status);
        Assert.Equal(expected[10..30], buffer[..read.BytesRead]);
        await Until(() => !letter.NeedsRetrieveContent());
        var whole = new byte[expected.Length + 10];
        letter.ReadContent(whole, 0, out var bytesRead);
        Assert.Equal(expected, whole[..bytesRead]);
    }

    [Fact]
    public async Task A_new_folder_and_a_new_document_with_content_are_pushed_and_appear_on_the_server()
    {
        var folder = await NewFolder(Unique("Returns"));
        var content = Encoding.UTF8.GetBytes("A document written in the drive.\n");

        var document = await NewDocument(folder, "Notes.txt", content);

        var serverFolder = fixture.Server.State.Folders.Single(f => f.Id == folder.CloudId);
        Assert.Equal((7002L, folder.Name), (serverFolder.ParentId!.Value, serverFolder.Name));
        var serverDocument = fixture.Server.State.Docs.Single(d => d.Id == document.CloudId);
        Assert.Equal((folder.CloudId!.Value, "Notes.txt"), (serverDocument.DocDirId, serverDocument.Name));
        Assert.Equal(content, fixture.ServerBytes(serverDocument.Id));
        Assert.Equal(ChangeTypes.None, document.LocalChanges);
    }

    [Fact]
    public async Task Rename_move_and_delete_are_pushed()
    {
        var folder = await NewFolder(Unique("Moves"));
        var other = await NewFolder(Unique("Target"));
        var document = await NewDocument(folder, "Draft.txt", "draft"u8.ToArray());
        var cloudId = document.CloudId!.Value;

        Relocate(document, folder.Path + "/Final.txt", ChangeTypes.Renamed);
        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == cloudId).Name == "Final.txt");

        Relocate(document, other.Path + "/Final.txt", ChangeTypes.Moved);
        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == cloudId).DocDirId == other.CloudId);

        Relocate(other, Shared + "/" + Unique("Renamed"), ChangeTypes.Renamed);
        await Until(() => fixture.Server.State.Folders.Single(f => f.Id == other.CloudId).Name == other.Name);

        Delete(document);
        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == cloudId).DeletedAt != null);
        Delete(folder);
        await Until(() => fixture.Server.State.Folders.Single(f => f.Id == folder.CloudId).DeletedAt != null);
        Assert.False(Tree.Exists(document.LocalId));
    }

    [Fact]
    public async Task A_server_side_change_shows_on_the_next_sync()
    {
        var folder = await NewFolder(Unique("Server side"));
        var document = await NewDocument(folder, "Before.txt", "before"u8.ToArray());

        await fixture.PostAdmin($"documents/{document.CloudId}/rename?name=After.txt");

        await Until(() => SyncedAgain(folder) && document.Path == folder.Path + "/After.txt");
        Assert.Equal(ChangeTypes.None, document.LocalChanges);
    }

    [Fact]
    public async Task An_already_exists_conflict_gets_the_unique_name()
    {
        var taken = await NewFolder(Unique("Taken"));
        Tree.RemoveDirectory(taken.Path, TrashReason.GoneFromServer); // the server's folder the drive does not list yet
        var folder = await NewFolder(Unique("Mine"));

        Relocate(folder, Shared + "/" + taken.Name, ChangeTypes.Renamed);

        await Until(() => fixture.Server.State.Folders.Single(f => f.Id == folder.CloudId).Name == taken.Name + " (1)");
    }

    [Fact]
    public async Task A_created_folder_whose_name_the_server_already_has_takes_that_folder()
    {
        var taken = await NewFolder(Unique("Existing"));
        Tree.RemoveDirectory(taken.Path, TrashReason.GoneFromServer);

        var folder = await NewFolder(taken.Name);

        Assert.Equal(taken.CloudId, folder.CloudId);
        Assert.Single(fixture.Server.State.Folders, f => f.Name == taken.Name && f.DeletedAt == null);
    }

    [Fact]
    public async Task A_rename_of_a_document_deleted_on_the_server_is_dropped()
    {
        var folder = await NewFolder(Unique("Gone"));
        var document = await NewDocument(folder, "Deleted there.txt", "x"u8.ToArray());
        fixture.Server.State.Docs.Single(d => d.Id == document.CloudId).DeletedAt = DateTime.UtcNow;

        Relocate(document, folder.Path + "/Renamed here.txt", ChangeTypes.Renamed);

        // Answered as deleted (the push), or let go with the node (a listing that saw the document gone): not retried.
        await Until(() => !Get<ILocalChangeRepository>().GetAll().Any(c => c.LocalId == document.LocalId));
        Assert.False(Tree.TryGetNode(document.LocalId, out var node) && node.LocalChanges.HasFlag(ChangeTypes.Renamed));
    }

    [Fact]
    public async Task Pause_and_resume_stop_and_restart_both_syncs()
    {
        var folder = await NewFolder(Unique("Paused"));
        var pushed = await NewDocument(folder, "Local.txt", "local"u8.ToArray());
        var pulled = await NewDocument(folder, "Remote.txt", "remote"u8.ToArray());
        var income = Get<IIncomeSyncService>();
        var outcome = Get<IOutcomeSyncService>();

        await Task.WhenAll(outcome.PauseAsync(), income.PauseAsync());
        try
        {
            Relocate(pushed, folder.Path + "/Renamed locally.txt", ChangeTypes.Renamed);
            await fixture.PostAdmin($"documents/{pulled.CloudId}/rename?name=Renamed there.txt");
            await income.SyncChildren(folder);
            await Task.Delay(1000);

            Assert.True(income.IsPaused && outcome.IsPaused);
            Assert.Equal("Local.txt", fixture.Server.State.Docs.Single(d => d.Id == pushed.CloudId).Name);
            Assert.Equal(folder.Path + "/Remote.txt", pulled.Path);
        }
        finally
        {
            await Task.WhenAll(outcome.ResumeAsync(), income.ResumeAsync());
        }

        await Until(() => fixture.Server.State.Docs.Single(d => d.Id == pushed.CloudId).Name == "Renamed locally.txt");
        await Until(() => SyncedAgain(folder) && pulled.Path == folder.Path + "/Renamed there.txt");
    }

    [Fact]
    public async Task Documents_are_deleted_through_the_entry_actions_and_a_protected_one_is_refused()
    {
        var folder = await NewFolder(Unique("History"));
        var first = await NewDocument(folder, "First.txt", "1"u8.ToArray());
        var second = await NewDocument(folder, "Second.txt", "2"u8.ToArray());
        var actions = Get<IDriveEntryActionsService>();

        var results = await actions.DeleteDocumentsAsync(5001, [first.CloudId!.Value, 8003]);
        var protectedOne = await actions.DeleteDocument(5001, 7002, 8003);
        var single = await actions.DeleteDocument(5001, folder.CloudId!.Value, second.CloudId!.Value);

        Assert.Equal(DriveEntryDeleteResult.Deleted, results[first.CloudId.Value]);
        Assert.Equal(DriveEntryDeleteResult.Protected, results[8003]);
        Assert.Equal(DriveEntryDeleteResult.Protected, protectedOne);
        Assert.Equal(DriveEntryDeleteResult.Deleted, single);
        Assert.NotNull(fixture.Server.State.Docs.Single(d => d.Id == second.CloudId).DeletedAt);
        Assert.Null(fixture.Server.State.Docs.Single(d => d.Id == 8003).DeletedAt);
        Assert.False(Tree.Exists(first.LocalId) || Tree.Exists(second.LocalId));
    }

    private static bool SyncedAgain(DirectoryNode directory)
    {
        Get<IIncomeSyncService>().SyncChildren(directory).GetAwaiter().GetResult();
        return true;
    }
}
