/*
 * Async directory lookups scoped by account id, either one by id or all children of a parent.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Core.Domain.Repositories;

public interface IDirectoryRepository
{
	Task<Directory> Get(long accountId, long directoryId);
	Task<List<Directory>> GetDirectories(long accountId, long parentDirectoryId);
}
