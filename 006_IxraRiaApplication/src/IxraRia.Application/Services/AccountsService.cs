/*
 * Exposes the account list filtered by the user's show-archived preference and turns storage
 * change notifications into add, update and remove events for consumers. StartAsync subscribes to
 * the tracker, cache and settings events before starting the tracker, and StopAsync stops the
 * tracker and then detaches those handlers in reverse order. Each handler reads the preference at
 * the moment of the event and uses SplitByArchivedVisibility, so archived accounts are reported as
 * removed while they are hidden. A change of the preference itself raises only AccountListChanged.
 * Dispose runs StopAsync on the thread pool and waits up to DefaultStopTimeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.Application.Services;

internal sealed class AccountsService : IAccountsService, IDisposable
{
    /// <summary>
    /// Upper bound for Dispose to wait on StopAsync; running past it only logs a warning.
    /// </summary>
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

    private readonly IUserSettingsService _userSettingsService;
    private readonly IAccountClient _accountClient;
    private readonly IAccountCache _accountCache;
    private readonly IAccountsTracker _accountsTracker;
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Set only after the tracker has started; it rejects a second start and makes StopAsync a
    /// no-op before start.
    /// </summary>
    private bool _isStarted = false;

    public AccountsService(IUserSettingsService userSettingsService,
        IAccountClient accountClient,
        IAccountCache accountCache,
        IAccountsTracker accountsTracker)
    {
        _userSettingsService = userSettingsService;
        _accountClient = accountClient;
        _accountCache = accountCache;
        _accountsTracker = accountsTracker;
    }

    public event EventHandler<AccountSetAddedEventArgs>? AccountSetAdded;

    public event EventHandler<AccountSetUpdatedEventArgs>? AccountSetUpdated;

    public event EventHandler<AccountSetRemovedEventArgs>? AccountSetRemoved;

    public event EventHandler? AccountListChanged;

    public async Task StartAsync()
    {
        if (_isStarted)
        {
            throw new InvalidOperationException("AccountsService already started");
        }

        // Makes the method return to the caller before any subscription happens, with the rest
        // continuing asynchronously.
        await Task.Yield();

        _logger.Debug("Starting listening account storage changes ...");

        // Handlers are attached before the tracker starts, so changes raised as soon as it starts
        // already reach them.
        _accountsTracker.AccountsChanged += OnAccountsChanged;

        _accountCache.ItemsAddedOrUpdated += OnAccountCacheItemsAddedOrUpdated;

        _userSettingsService.ShowArchivedAccountsChanged += OnShowArchivedAccountsChanged;

        await _accountsTracker.StartAsync().ConfigureAwait(false);

        _logger.Info("Started listening account storage changes.");

        _isStarted = true;
    }

    public async Task StopAsync()
    {
        if (!_isStarted)
        {
            return;
        }

        _logger.Debug("Stopping ...");

        // The tracker is stopped first so no further AccountsChanged arrive while the handlers are
        // being detached.
        await _accountsTracker.StopAsync().ConfigureAwait(false);

        _userSettingsService.ShowArchivedAccountsChanged -= OnShowArchivedAccountsChanged;

        _accountCache.ItemsAddedOrUpdated -= OnAccountCacheItemsAddedOrUpdated;

        _accountsTracker.AccountsChanged -= OnAccountsChanged;

        _logger.Debug("Stopped listening account storage changes");

        _isStarted = false;
    }

    public void Dispose()
    {
        // Wait returns false once the timeout elapses, in which case StopAsync may still be
        // running in the background.
        if (!Task.Run(StopAsync).Wait(DefaultStopTimeout))
        {
            _logger.Warn($"Failed to stop account service for '{DefaultStopTimeout}'.");
        }
    }

    public async Task<IEnumerable<Account>> GetAccounts()
    {
        await Task.Yield();

        var showArchived = _userSettingsService.GetUserPreferences().ShowArchivedAccounts;

        // A null result from the cache is treated as an empty list.
        var cachedAccounts = _accountCache.GetAll() ?? Array.Empty<Account>();
        if (!showArchived)
        {
            // The filter is lazy and runs each time the caller enumerates the result.
            return cachedAccounts.Where(ac => !ac.IsArchived);
        }

        return cachedAccounts;
    }

    public async Task<Account?> GetAccount(long accountId)
    {
        var showArchived = _userSettingsService.GetUserPreferences().ShowArchivedAccounts;

        // Reads through the account client rather than the cache, then applies the same archived
        // rule as GetAccounts.
        var account = await _accountClient.GetAccount(new GetSingleAccountArgs(accountId, false));
        if (account == null)
        {
            return null;
        }

        if (!showArchived && account.IsArchived)
        {
            return null;
        }

        return account;
    }

    /// <summary>
    /// With showArchived false, archived A and active B give Visible [B] and Restricted [A]; with
    /// true, the input collection is returned as Visible and Restricted is empty.
    /// </summary>
    private static (IReadOnlyCollection<Account> Visible, IReadOnlyCollection<Account> Restricted) SplitByArchivedVisibility(
        IReadOnlyCollection<Account> accounts,
        bool showArchived)
    {
        if (showArchived)
        {
            return (accounts, Array.Empty<Account>());
        }

        var visible = new List<Account>();
        var hidden = new List<Account>();

        foreach (var account in accounts)
        {
            if (account.IsArchived)
            {
                hidden.Add(account);
            }
            else
            {
                visible.Add(account);
            }
        }

        return (visible, hidden);
    }

    private void OnAccountsChanged(object? sender, AccountsChangedEventArgs eventArgs)
    {
        var showArchived = _userSettingsService.GetUserPreferences().ShowArchivedAccounts;

        var changedAccounts = eventArgs.ChangedAccounts ?? new List<Account>();

        var changedAccountIds = eventArgs.ChangedAccountIds ?? new List<long>();

        // Change types not listed here raise nothing.
        switch (eventArgs.ChangeType)
        {
            case AccountChangeType.Created:
            {
                var (visibleAccounts, hiddenAccounts) = SplitByArchivedVisibility(changedAccounts, showArchived);

                // Raised even when every created account is hidden, in which case the visible list
                // is empty.
                AccountSetAdded?.Invoke(this, new AccountSetAddedEventArgs(visibleAccounts));

                if (hiddenAccounts.Count > 0)
                {
                    AccountSetRemoved?.Invoke(this,
                        new AccountSetRemovedEventArgs(hiddenAccounts.Select(x => x.Id)));
                }

                break;
            }
            case AccountChangeType.Updated:
            {
                var (visibleAccounts, hiddenAccounts) = SplitByArchivedVisibility(changedAccounts, showArchived);

                // Hidden accounts go out as removals, so an update that archives an account drops
                // it from consumers' lists.
                AccountSetUpdated?.Invoke(this, new AccountSetUpdatedEventArgs(visibleAccounts));

                if (hiddenAccounts.Count > 0)
                {
                    AccountSetRemoved?.Invoke(this,
                        new AccountSetRemovedEventArgs(hiddenAccounts.Select(x => x.Id)));
                }

                break;
            }
            case AccountChangeType.Deleted:
                // Deletions carry only ids, so the archived rule is not applied.
                AccountSetRemoved?.Invoke(this, new AccountSetRemovedEventArgs(changedAccountIds));
                break;
            case AccountChangeType.Archived:
                if (showArchived)
                {
                    AccountSetUpdated?.Invoke(this, new AccountSetUpdatedEventArgs(changedAccounts));
                }
                else
                {
                    AccountSetRemoved?.Invoke(this, new AccountSetRemovedEventArgs(changedAccounts.Select(x => x.Id)));
                }

                break;
            case AccountChangeType.Restored:
                // When archived accounts are shown, a restored account was already listed, so
                // nothing is raised.
                if (!showArchived)
                {
                    AccountSetAdded?.Invoke(this, new AccountSetAddedEventArgs(changedAccounts));
                }

                break;
        }
    }

    /// <summary>
    /// Cache changes are all reported as updates, never as additions.
    /// </summary>
    private void OnAccountCacheItemsAddedOrUpdated(Account[] addedOrUpdatedAccounts)
    {
        var showArchived = _userSettingsService.GetUserPreferences().ShowArchivedAccounts;

        var (visibleAccounts, hiddenAccounts) = SplitByArchivedVisibility(addedOrUpdatedAccounts, showArchived);

        AccountSetUpdated?.Invoke(this, new AccountSetUpdatedEventArgs(visibleAccounts));

        if (hiddenAccounts.Count > 0)
        {
            AccountSetRemoved?.Invoke(this,
                new AccountSetRemovedEventArgs(hiddenAccounts.Select(x => x.Id)));
        }
    }

    private void OnShowArchivedAccountsChanged()
    {
        // Carries no account data; subscribers must call GetAccounts again to see the list under
        // the new preference.
        AccountListChanged?.Invoke(this, EventArgs.Empty);
    }
}
