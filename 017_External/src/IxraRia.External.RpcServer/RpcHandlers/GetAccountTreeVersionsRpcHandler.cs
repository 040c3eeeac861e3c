/*
 * Lists every account with its id, full name and tree-node update time, converted to UTC ticks for
 * RPC callers.
 */
using IxraRia.Application.Interfaces;

namespace IxraRia.External.RpcServer.RpcHandlers;

public sealed class GetAccountTreeVersionsRpcHandler(IAccountsService accountsService) : IRpcHandler
{
    public async Task<IReadOnlyList<AccountTreeVersion>> GetAccountTreeVersions()
    {
        var accounts = await accountsService.GetAccounts().ConfigureAwait(false);
        var result = accounts
            .Select(account => new AccountTreeVersion(
                AccountId: account.Id,
                AccountName: account.FullName,
                TreeNodesUpdatedAtUtcTicks: account.TreeNodesUpdatedAt.ToUniversalTime().Ticks))
            .ToList();

        return result;
    }
}
