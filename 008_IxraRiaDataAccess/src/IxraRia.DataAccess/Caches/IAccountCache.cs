/*
 * Contract for a cache of accounts looked up and removed by id, with an event carrying an array of
 * added or updated accounts.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.DataAccess.Caches;

public interface IAccountCache
{
	event Action<Account[]> ItemsAddedOrUpdated;

	IEnumerable<Account> GetAll();

	Account Get(long accountId);

	void AddOrUpdate(Account account);

	void Remove(long accountId);

	void Clear();
}
