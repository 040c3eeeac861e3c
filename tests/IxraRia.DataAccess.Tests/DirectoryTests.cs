using IxraRia.Core.Domain.Exceptions;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Tests;

[Collection(StandInCollection.Name)]
public class DirectoryTests(StandInFixture fixture) : IAsyncLifetime
{
    private const long AccountId = 5003;

    private IDirectoryClient _directories = null!;

    public async Task InitializeAsync()
    {
        await fixture.SignInAsync();
        _directories = DataAccess.CreateDirectoryClient(fixture.NewDirectoryCache());
    }

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Lists_creates_renames_moves_and_deletes_a_directory()
    {
        var root = await _directories.GetRoot(AccountId);
        var children = await _directories.GetDirectories(AccountId, root.Id, forceUpdate: true);
        var shared = children.Single(d => d.Kind == DirectoryKind.ClientDefault);
        var firm = children.Single(d => d.Kind == DirectoryKind.Default);

        var created = await _directories.Create(AccountId, firm.Id, "Receipts", "forbidden");
        var renamed = await _directories.Rename(AccountId, firm.Id, created.Id, "Receipts 2024");
        var moved = await _directories.Move(AccountId, created.Id, null, shared.Id);
        await _directories.Delete(AccountId, created.Id);

        Assert.Equal(DirectoryKind.AccountRoot, root.Kind);
        Assert.Null(root.ParentId);
        Assert.Equal(FolderClientAccess.NoAccess, created.DirectoryClientAccess);
        Assert.True(renamed.Policy.IsAllowed(FilePermissions.CanUpdate | FilePermissions.CanMove));
        Assert.NotNull(created.IsLinkedWithOrganizers);
        Assert.Equal("Receipts 2024", renamed.Name);
        Assert.Equal("completed", moved.Status);
        Assert.Equal(shared.Id, moved.Directory!.ParentId);
        Assert.DoesNotContain(await _directories.GetDirectories(AccountId, shared.Id, forceUpdate: true), d => d.Id == created.Id);
    }

    [Fact]
    public async Task Renaming_a_deleted_directory_reports_it_deleted()
    {
        var root = await _directories.GetRoot(AccountId);
        var firm = (await _directories.GetDirectories(AccountId, root.Id, forceUpdate: true)).Single(d => d.Kind == DirectoryKind.Default);
        var created = await _directories.Create(AccountId, firm.Id, "Gone soon");
        await _directories.Delete(AccountId, created.Id);

        await Assert.ThrowsAsync<EntityWasDeletedException>(() => _directories.Rename(AccountId, firm.Id, created.Id, "Back"));
    }

    [Fact]
    public async Task A_taken_directory_name_is_refused_by_validation()
    {
        var root = await _directories.GetRoot(AccountId);
        var children = await _directories.GetDirectories(AccountId, root.Id, forceUpdate: true);

        await Assert.ThrowsAsync<FolderAlreadyExistException>(() => _directories.Create(AccountId, root.Id, children[0].Name));
    }
}
