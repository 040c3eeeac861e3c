/*
 * Account operations that return core domain Account entities: listing, creating and fetching one
 * account, and sending batch client notifications.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.DataAccess.Interfaces;

public interface IAccountClient
{
	Task<IReadOnlyCollection<Account>> GetAccounts(GetAccountsArgs args);

	Task<Account> CreateAccount(CreateAccountArgs args);

	Task<Account> GetAccount(GetSingleAccountArgs getAccountArgs);

	Task SendBatchClientNotificationAsync(SendBatchClientNotificationArgs args, CancellationToken cancellationToken = default);
}
