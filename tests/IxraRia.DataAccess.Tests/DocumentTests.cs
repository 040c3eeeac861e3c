using System.Text;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.WebActions;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.DataAccess.Tests;

[Collection(StandInCollection.Name)]
public class DocumentTests(StandInFixture fixture) : IAsyncLifetime
{
    private const long AccountId = 5002;
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("Invoice 2024-117: 1,250.00 EUR, paid.");

    private IDocumentClient _documents = null!;
    private Directory _shared = null!;
    private Directory _firm = null!;
    private string _file = null!;

    public async Task InitializeAsync()
    {
        await fixture.SignInAsync();
        _documents = DataAccess.CreateDocumentClient(fixture.NewDocumentCache());
        var directories = DataAccess.CreateDirectoryClient(fixture.NewDirectoryCache());
        var root = await directories.GetRoot(AccountId);
        var children = await directories.GetDirectories(AccountId, root.Id, forceUpdate: true);
        _shared = children.Single(d => d.Kind == DirectoryKind.ClientDefault);
        _firm = children.Single(d => d.Kind == DirectoryKind.Default);
        _file = Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllBytesAsync(_file, Content);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Uploads_a_blob_creates_lists_downloads_renames_moves_deletes_and_restores_a_document()
    {
        var blob = await DataAccess.CreateUploadClient().UploadBlob(_file, "invoice.txt");
        var created = await _documents.Create(new CreateDocumentArgs(AccountId, _firm.Id, "Invoice 117.txt", blob.BlobId, blob.IsESigned));

        var listed = await _documents.GetDocuments(AccountId, _firm.Id, forceUpdate: true);
        var storage = DataAccess.CreateStorageDownloadClient();
        var storageUrl = await storage.ResolveStorageUrl(created.DownloadPath);
        var range = await storage.DownloadRange(storageUrl, 0, 6);
        var renamed = await _documents.Rename(AccountId, _firm.Id, created.Id, "Invoice 117 (paid).txt");
        var moved = await _documents.Move(AccountId, created.Id, null, _shared.Id);
        await _documents.Delete(AccountId, created.Id);
        var afterDelete = await _documents.GetDocuments(AccountId, _shared.Id, forceUpdate: true);
        await _documents.Restore(AccountId, created.Id);

        Assert.Contains(listed, d => d.Id == created.Id && d.Size == Content.Length && d.Policy.IsAllowed(FilePermissions.CanUpdate));
        Assert.Equal("Invoice", Encoding.UTF8.GetString(range));
        Assert.Equal("Invoice 117 (paid).txt", renamed.Name);
        Assert.Equal(_shared.Id, moved.ParentId);
        Assert.DoesNotContain(afterDelete, d => d.Id == created.Id);
        Assert.Contains(await _documents.GetDocuments(AccountId, _shared.Id, forceUpdate: true), d => d.Id == created.Id);
    }

    [Fact]
    public async Task Uploads_directly_to_the_storage_and_creates_a_document_from_the_blob()
    {
        var uploads = DataAccess.CreateUploadClient();

        var presigned = await uploads.CreatePresignedBlob(_file, "statement.txt");
        await uploads.UploadBlobDirect(presigned, _file);
        var status = await uploads.GetBlobStatus(presigned.BlobId);
        var created = await _documents.Create(new CreateDocumentArgs(AccountId, _firm.Id, "Statement.txt", presigned.BlobId));

        Assert.Equal(BlobUploadStatus.Uploading, presigned.Status);
        Assert.Equal(BlobUploadStatus.Completed, status.Status);
        Assert.Equal(presigned.BlobId, created.BlobSignedId);
    }

    [Fact]
    public async Task Creates_a_tax_return_and_a_signed_in_web_link_for_a_document()
    {
        var blob = await DataAccess.CreateUploadClient().UploadBlob(_file, "return.txt");
        var document = await _documents.Create(new CreateDocumentArgs(AccountId, _firm.Id, "Return 2024.txt", blob.BlobId));

        var taxReturnId = await DataAccess.CreateTaxReturnClient().CreateTaxReturn(AccountId, document.Id);
        var link = await DataAccess.CreateOpenInWebClient().GenerateWebActionUrl(new ShowDocumentWebAction("C-5002", _firm.Id, document.Id));

        Assert.True(taxReturnId > 0);
        Assert.Equal("/desktop_token_auths", link.AbsolutePath);
        Assert.Contains(Uri.EscapeDataString($"clients/C-5002/documents/{document.Id}?directoryId={_firm.Id}"), link.Query);
    }
}
