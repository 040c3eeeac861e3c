/*
 * Serves accounts from an account cache and falls back to the remote API, paging through list
 * results and writing them back to the cache. Reads check the cache under the shared read lock
 * first. On a miss they re-check under the exclusive write lock before calling the API, so a
 * caller that waited for that lock can reuse what the previous holder just cached. When the
 * connection is down, cached data is returned even if it is empty, and account creation yields
 * null.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Api.Accounts;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using Account = IxraRia.Core.Domain.Entities.Account;

namespace IxraRia.DataAccess.Clients;

internal class AccountClient : ClientBase, IAccountClient
{
    private readonly IAccountCache _cache;

    internal AccountClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper, IAccountCache cache)
        : base(connectionState, apiCallWrapper)
    {
        _cache = cache;
    }

    public async Task<IReadOnlyCollection<Account>> GetAccounts(GetAccountsArgs getAccountsArgs)
    {
        // IgnoreCached skips both this cache read and the cache write further down.
        if (!getAccountsArgs.IgnoreCached)
        {
            using (await Locker.ReadLockAsync())
            {
                var cachedAccounts = _cache.GetAll()?.ToList();

                // Offline, the cache is returned even when empty, giving an empty list rather than
                // null. Online, an empty cache counts as a miss.
                if (!ConnectionState.IsConnected() || cachedAccounts?.Count > 0)
                {
                    return cachedAccounts ?? [];
                }
            }
        }

        using (await Locker.WriteLockAsync())
        {
            // The check is repeated because another caller may have filled the cache between this
            // caller releasing the read lock and taking the write lock.
            if (!getAccountsArgs.IgnoreCached)
            {
                var cachedAccounts = _cache.GetAll()?.ToList();

                if (!ConnectionState.IsConnected() || cachedAccounts?.Count > 0)
                {
                    return cachedAccounts ?? [];
                }
            }

            var page = 1;
            var allAccounts = new List<Account>();

            // Pages are fetched from 1 until the first page with no accounts. With two filled
            // pages the loop makes three calls, and the last one returns nothing.
            var accountsFromApi = await GetAccountsFromApi(getAccountsArgs, page);

            while (accountsFromApi.Count > 0)
            {
                allAccounts.AddRange(accountsFromApi);

                page++;

                accountsFromApi = await GetAccountsFromApi(getAccountsArgs, page);
            }

            // Cache entries the API did not return are left in place. Only returned accounts are
            // added or updated.
            if (!getAccountsArgs.IgnoreCached)
            {
                foreach (var account in allAccounts)
                {
                    _cache.AddOrUpdate(account);
                }
            }

            return allAccounts;
        }
    }

    public async Task<Account> CreateAccount(CreateAccountArgs args)
    {
        // Offline, no API call is made and the caller gets null instead of an account.
        if (!ConnectionState.IsConnected())
        {
            return null;
        }

        // Taken under the write lock so that readers cannot look at the cache between the API
        // create and the cache update.
        using (await Locker.WriteLockAsync())
        {
            var createResponse = await ApiCallWrapper.ExecuteApiCall(x => x.CreateAccount(args));
            var account = AccountConverters.ConvertAccount(createResponse.Account);

            _cache.AddOrUpdate(account);

            return account;
        }
    }

    public async Task<Account> GetAccount(GetSingleAccountArgs getAccountArgs)
    {
        var accountId = getAccountArgs.AccountId;

        if (!getAccountArgs.IgnoreCached)
        {
            using (await Locker.ReadLockAsync())
            {
                var cachedAccount = _cache.Get(accountId);

                // Offline, this returns the cached account or null. Online, a missing entry falls
                // through to the API.
                if (!ConnectionState.IsConnected() || cachedAccount != null)
                {
                    return cachedAccount;
                }
            }
        }

        using (await Locker.WriteLockAsync())
        {
            if (!getAccountArgs.IgnoreCached)
            {
                var cachedAccount = _cache.Get(accountId);

                if (!ConnectionState.IsConnected() || cachedAccount != null)
                {
                    return cachedAccount;
                }
            }

            var accountFromApi = await FindAccountByIdFromApi(accountId);

            // UpdateCache is separate from IgnoreCached. Without it, the API result is returned
            // and the cache is left untouched, even when the account no longer exists.
            if (!getAccountArgs.UpdateCache)
            {
                return accountFromApi;
            }

            if (accountFromApi != null)
            {
                _cache.AddOrUpdate(accountFromApi);
            }
            else
            {
                // An account the API reports as missing is dropped from the cache, so later cached
                // reads stop returning it.
                _cache.Remove(accountId);
            }

            return accountFromApi;
        }
    }

    public async Task SendBatchClientNotificationAsync(SendBatchClientNotificationArgs args, CancellationToken cancellationToken = default)
    {
        // Runs without the lock or a connection check, and does not touch the cache.
        await ApiCallWrapper.ExecuteApiCall(x => x.SendBatchClientNotificationAsync(args, cancellationToken));
    }

    private async Task<List<Account>> GetAccountsFromApi(GetAccountsArgs getAccountsArgs, int page)
    {
        // Writes the page number onto the caller's args object, so after GetAccounts that object
        // holds the number of the final, empty page.
        getAccountsArgs.Page = page;

        var getResponse = await ApiCallWrapper.ExecuteApiCall(x => x.GetAccounts(getAccountsArgs));

        // A null response or a null account list counts as an empty page, which ends the paging
        // loop.
        return getResponse?.Accounts?.Select(AccountConverters.ConvertAccount)?.ToList() ?? new List<Account>();
    }

    private async Task<Account> FindAccountByIdFromApi(long accountId)
    {
        try
        {
            var getResponse = await ApiCallWrapper.ExecuteApiCall(x => x.GetAccount(accountId));

            var account = getResponse.Account;

            return account == null ? null : AccountConverters.ConvertAccount(account);
        }
        catch (ServerRequestException e)
        {
            // A not-found response becomes null so GetAccount can remove the cache entry. Every
            // other server error propagates.
            if (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            
            throw;
        }
    }
}
