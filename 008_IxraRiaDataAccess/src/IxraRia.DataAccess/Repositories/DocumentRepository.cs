using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Repositories;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Repositories;

/// <summary>The documents of a folder, read through the document client (its cache first).</summary>
public class DocumentRepository : IDocumentRepository
{
    private readonly IDocumentClient _documentClient;

    public DocumentRepository(IDocumentClient documentClient)
    {
        _documentClient = documentClient;
    }

    public async Task<Document?> Get(long accountId, long parentDirectoryId, long documentId) =>
        await _documentClient.GetDocument(accountId, parentDirectoryId, documentId);

    public Task<List<Document>> GetDocuments(long accountId, long parentDirectoryId) =>
        _documentClient.GetDocuments(accountId, parentDirectoryId);
}
