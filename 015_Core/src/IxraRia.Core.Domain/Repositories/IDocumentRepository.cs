/*
 * Async document lookups scoped by account and parent directory id; the single-document Get may
 * return null.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Core.Domain.Repositories;

public interface IDocumentRepository
{
	Task<Document?> Get(long accountId, long parentDirectoryId, long documentId);
	Task<List<Document>> GetDocuments(long accountId, long parentDirectoryId);
}
