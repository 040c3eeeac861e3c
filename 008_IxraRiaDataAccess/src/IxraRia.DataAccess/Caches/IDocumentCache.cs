/*
 * Contract for a document cache kept per account id that groups documents by parent directory.
 * Unlike in the directory cache, the parent id here is never nullable.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.DataAccess.Caches;

public interface IDocumentCache
{
	IEnumerable<Document> GetAllInDirectory(long accountId, long parentDirectoryId);

	Document GetById(long accountId, long documentId);

	void AddOrUpdate(Document document);

	void RemoveById(long accountId, long documentId);

	void ReplaceAllInDirectory(long accountId, long parentDirectoryId, IEnumerable<Document> documents);
	void DropAccount(long accountId);

	void Clear();
}
