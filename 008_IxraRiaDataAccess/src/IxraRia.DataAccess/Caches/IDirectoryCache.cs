/*
 * Contract for a directory cache kept per account id, where one parent's children are listed,
 * replaced or removed together. parentDirectoryId is nullable when listing or replacing, but
 * RemoveAllInDirectory takes a non-null id.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.DataAccess.Caches;

public interface IDirectoryCache
{
	IEnumerable<Core.Domain.Entities.Directory> GetAllInDirectory(long accountId, long? parentDirectoryId);

	Core.Domain.Entities.Directory GetById(long accountId, long directoryId);

	void AddOrUpdate(Core.Domain.Entities.Directory directory);

	void RemoveById(long accountId, long directoryId);

	void ReplaceAllInDirectory(long accountId, long? parentDirectoryId, IEnumerable<Core.Domain.Entities.Directory> childDirectories);
	void RemoveAllInDirectory(long accountId, long directoryId);
	void DropAccount(long accountId);

	void Clear();
}
