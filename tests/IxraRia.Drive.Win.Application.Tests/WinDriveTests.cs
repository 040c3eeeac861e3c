using DokanNet;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DokanDriver;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Drive.Win.Application.FileSystem;
using IxraRia.Drive.Win.Application.FileSystem.Nodes;
using static IxraRia.Drive.Win.Application.Tests.WinDriveFixture;
using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.Tests;

[Collection(WinDriveCollection.Name)]
public class WinDriveTests(WinDriveFixture fixture)
{
    private Driver Driver => fixture.Driver;

    private static IFileTree Tree => Get<IFileTree>();

    private byte[] ServerBytes(long documentId) =>
        fixture.Server.State.BlobById(fixture.Server.State.Docs.Single(d => d.Id == documentId).BlobId).Data!;

    [Fact]
    public async Task The_drive_reports_the_missing_Dokan_driver_and_mounts_through_its_library_once_it_is_there()
    {
        var drive = Get<IDriveService>();

        await drive.MountAsync();

        Assert.Equal(new DriveDriverErrorState(DriveDriverError.NotInstalled), drive.DriveState);
        Assert.False(drive.IsMounted);

        // the driver's library (its stand-in, stubs/DokanLibrary) is installed: it is found under its own name
        System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "dokan2.dll"));
        await drive.MountAsync();
        Assert.True(drive.IsMounted);
        Assert.IsType<DriveConnectedState>(drive.DriveState);

        drive.Unmount();
        Assert.Equal(new DriveState(DriveConnectionState.Disconnected), drive.DriveState);
        await drive.MountAsync();
        Assert.True(drive.IsMounted);
        drive.Unmount();
    }

    [Fact]
    public void Win_nodes_read_back_from_the_tree_file_as_they_were_written()
    {
        ListAccountAndShared();
        var letterPath = Shared + S + "Engagement letter.txt";
        IFileNode[] nodes = [Tree.GetNode(Alder), Tree.GetNode(Shared), Tree.GetNode(letterPath)];
        var storage = new EncryptedFileTreeStorage(Path.Combine(fixture.Folder, "round-trip.dat"),
            new WinFileTreeJsonConverter(Get<IDocumentVersionStore>(), Get<IBackupService>(), Get<IAccountRootProvider>()));

        storage.Write(nodes.ToDictionary(node => node.Path));
        var read = storage.Read().Nodes;

        var account = Assert.IsType<WinAccountNode>(read[Alder]);
        Assert.True(account.IsAccountRoot);
        Assert.Equal(5001, account.AccountId);
        Assert.Equal(FileAttributes.ReadOnly | FileAttributes.Directory, account.Attributes);
        var shared = Assert.IsType<WinDirectoryNode>(read[Shared]);
        Assert.Equal(7002, shared.CloudId);
        Assert.Equal(DirectoryKind.ClientDefault, shared.Kind);
        Assert.Equal(FileAttributes.Directory, shared.Attributes);
        var letter = Assert.IsType<WinDocumentNode>(read[letterPath]);
        Assert.Equal(nodes[2].LocalId, letter.LocalId);
        Assert.Equal((8001, 7002), (letter.CloudId, letter.CloudParentId));
        Assert.Equal(((WinDocumentNode)nodes[2]).Size, letter.Size);
        Assert.Equal(FileAttributes.Archive | FileAttributes.Normal, letter.Attributes);
    }

    [Fact]
    public void A_documents_bytes_read_through_the_drive_are_the_servers()
    {
        ListAccountAndShared();
        var path = Shared + S + "Engagement letter.txt";
        var info = new DriverFileInfo();
        Assert.Equal(DokanResult.Success,
            Driver.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));

        var buffer = new byte[4096];
        var status = Driver.ReadFile(path, buffer, out var bytesRead, 0, info);
        Driver.CloseFile(path, info);

        Assert.Equal(DokanResult.Success, status);
        Assert.Equal(ServerBytes(8001), buffer[..bytesRead]);
    }

    [Fact]
    public async Task A_file_written_in_a_new_folder_reaches_the_server_and_so_does_its_delete()
    {
        ListAccountAndShared();
        var folderPath = Shared + S + "Win drive " + Guid.NewGuid().ToString("N")[..8];
        var folderInfo = new DriverFileInfo { IsDirectory = true };
        Assert.Equal(DokanResult.Success, Driver.CreateFile(folderPath, FileAccess.GenericRead, FileShare.ReadWrite,
            FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, folderInfo));
        Driver.CloseFile(folderPath, folderInfo);
        var filePath = folderPath + S + "Notes.txt";
        var content = "Written through the drive.\n"u8.ToArray();
        var info = new DriverFileInfo();
        Assert.Equal(DokanResult.Success, Driver.CreateFile(filePath, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.None,
            FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));

        Assert.Equal(DokanResult.Success, Driver.WriteFile(filePath, content, out _, 0, info));
        Driver.Cleanup(filePath, info);
        Driver.CloseFile(filePath, info);

        var document = Tree.GetNode(filePath);
        await Until(() => document is { CloudId: not null, LocalChanges: ChangeTypes.None });
        var serverDocument = fixture.Server.State.Docs.Single(d => d.Id == document.CloudId);
        Assert.Equal("Notes.txt", serverDocument.Name);
        Assert.Equal(Tree.GetNode(folderPath).CloudId, serverDocument.DocDirId);
        Assert.Equal(content, ServerBytes(serverDocument.Id));

        // A folder that holds a document is not deleted.
        Assert.Equal(NtStatus.DirectoryNotEmpty, Driver.DeleteDirectory(folderPath, new DriverFileInfo { IsDirectory = true }));

        var deleteInfo = new DriverFileInfo();
        Driver.CreateFile(filePath, FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, deleteInfo);
        Assert.Equal(DokanResult.Success, Driver.DeleteFile(filePath, deleteInfo));
        deleteInfo.DeletePending = true;
        Driver.Cleanup(filePath, deleteInfo);
        Driver.CloseFile(filePath, deleteInfo);

        Assert.False(Tree.Exists(filePath));
        Assert.Equal(TrashReason.DeletedLocally, Get<IDocumentTrash>().Find(document.LocalId)?.Reason);
        await Until(() => serverDocument.DeletedAt != null);
    }

    [Fact]
    public void A_file_replaced_under_its_name_keeps_the_new_content()
    {
        ListAccountAndShared();
        var folderPath = Shared + S + "Win drive " + Guid.NewGuid().ToString("N")[..8];
        var folderInfo = new DriverFileInfo { IsDirectory = true };
        Driver.CreateFile(folderPath, FileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, folderInfo);
        Driver.CloseFile(folderPath, folderInfo);
        var path = folderPath + S + "Report.txt";
        Write(path, FileMode.CreateNew, "0123456789"u8.ToArray());

        // deleted, and its handle closed late: after a new file of that name is written
        var deleteInfo = new DriverFileInfo();
        Driver.CreateFile(path, FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, deleteInfo);
        Assert.Equal(DokanResult.Success, Driver.DeleteFile(path, deleteInfo));
        deleteInfo.DeletePending = true;
        Driver.Cleanup(path, deleteInfo);
        Write(path, FileMode.CreateNew, "0123456789"u8.ToArray());
        Driver.CloseFile(path, deleteInfo);
        Assert.True(Tree.Exists(path));

        // opened to be created anew: the old bytes are gone
        Write(path, FileMode.Create, "abc"u8.ToArray());
        var info = new DriverFileInfo();
        Driver.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
        var buffer = new byte[64];
        Driver.ReadFile(path, buffer, out var bytesRead, 0, info);
        Driver.CloseFile(path, info);
        Assert.Equal("abc"u8.ToArray(), buffer[..bytesRead]);
    }

    private void Write(string path, FileMode mode, byte[] content)
    {
        var info = new DriverFileInfo();
        Assert.Equal(DokanResult.Success, Driver.CreateFile(path, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.None,
            mode, FileOptions.None, FileAttributes.Normal, info));
        Assert.Equal(DokanResult.Success, Driver.WriteFile(path, content, out _, 0, info));
        Driver.Cleanup(path, info);
        Driver.CloseFile(path, info);
    }

    [Fact]
    public void A_file_in_an_account_folder_and_a_renamed_account_folder_are_refused()
    {
        ListAccountAndShared();
        var loose = Alder + S + "Loose.txt";

        // STATUS_PRIVILEGE_NOT_HELD
        Assert.Equal(unchecked((NtStatus)0xC0000061), Driver.CreateFile(loose, FileAccess.GenericWrite, FileShare.None,
            FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, new DriverFileInfo()));
        Assert.Equal(NtStatus.PrivilegeNotHeld, Driver.MoveFile(Alder, Alder + " renamed", false, new DriverFileInfo { IsDirectory = true }));

        Assert.False(Tree.Exists(loose));
        Assert.True(Tree.DirectoryExists(Alder));
    }

    /// <summary>The listings Explorer makes on the way to the shared folder; the first one of each syncs it from the server.</summary>
    private void ListAccountAndShared()
    {
        Assert.Equal(DokanResult.Success, Driver.FindFiles(Alder, out _, new DriverFileInfo { IsDirectory = true }));
        Assert.Equal(DokanResult.Success, Driver.FindFiles(Shared, out _, new DriverFileInfo { IsDirectory = true }));
    }
}
