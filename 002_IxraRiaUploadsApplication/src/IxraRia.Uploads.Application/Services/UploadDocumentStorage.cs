using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Reads the uploaded documents, and the accounts and folders they are in, from the server.
/// </summary>
public sealed class UploadDocumentStorage : IUploadDocumentStorage
{
    private readonly IDocumentClient _documentClient;
    private readonly IAccountClient _accountClient;
    private readonly IDirectoryClient _directoryClient;

    public UploadDocumentStorage(IDocumentClient documentClient, IAccountClient accountClient, IDirectoryClient directoryClient)
    {
        _documentClient = documentClient;
        _accountClient = accountClient;
        _directoryClient = directoryClient;
    }

    public Task<Account> GetAccount(long accountId)
    {
        return _accountClient.GetAccount(new GetSingleAccountArgs(accountId, ignoreCached: false));
    }

    public Task<Directory> GetDirectory(long accountId, long directoryId)
    {
        return _directoryClient.Get(accountId, directoryId);
    }

    public async Task<Document[]> GetDocumentsByIds(long[] documentIds)
    {
        var documents = await _documentClient.GetDocumentsByIds(documentIds).ConfigureAwait(false);
        return documents.ToArray();
    }
}
