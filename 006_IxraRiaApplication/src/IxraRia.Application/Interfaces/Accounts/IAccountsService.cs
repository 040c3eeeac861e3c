using IxraRia.Core.Domain.Entities;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// Defines the semantic type of a change that occurred in an account set.
/// </summary>
public enum AccountChangeType
{
    /// <summary>No change.</summary>
    None = 0,
    /// <summary>A new account was created.</summary>
    Created = 1,
    /// <summary>An existing account's direct fields were updated (no tree structural change).</summary>
    Updated = 2,
    /// <summary>An account was permanently deleted.</summary>
    Deleted = 3,
    /// <summary>An account's tree structure changed — parent, children, path, or tree-affecting flags.</summary>
    TreeChanged = 4,
    /// <summary>An account's client status changed to Archived.</summary>
    Archived = 5,
    /// <summary>An account's client status changed from Archived to Active (or not archived).</summary>
    Restored = 6
}

/// <summary>
/// Provides access to account data and notifies subscribers about account changes.
/// </summary>
public interface IAccountsService
{
    /// <summary>
    /// Occurs when the account list changes.
    /// </summary>
    event EventHandler AccountListChanged;
    /// <summary>
    /// Added, updated and removed account sets are reported separately, in addition to the coarse
    /// AccountListChanged event.
    /// </summary>
    event EventHandler<AccountSetAddedEventArgs>? AccountSetAdded;
    /// <summary>
    /// AccountChangeType lists the kinds of change an account set can undergo, from field updates
    /// to tree, archive and restore changes.
    /// </summary>
    event EventHandler<AccountSetUpdatedEventArgs>? AccountSetUpdated;
    /// <summary>
    /// Deletion is permanent removal, while archiving is only a client status change.
    /// </summary>
    event EventHandler<AccountSetRemovedEventArgs>? AccountSetRemoved;

    /// <summary>
    /// Starts the service and begins tracking account changes.
    /// </summary>
    Task StartAsync();

    /// <summary>
    /// Stops the service.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Returns all cached accounts.
    /// </summary>
    Task<IEnumerable<Account>> GetAccounts();

    /// <summary>
    /// Returns an account by its identifier, or null if not found.
    /// </summary>
    Task<Account?> GetAccount(long accountId);
}
