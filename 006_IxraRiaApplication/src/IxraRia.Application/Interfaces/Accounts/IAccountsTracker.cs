namespace IxraRia.Application.Interfaces;

/// <summary>
/// Service is responsible for tracking accounts changes relative to the current user session.
/// </summary>
public interface IAccountsTracker
{
    /// <summary>
    /// Triggers if new account(s) are arrived or updated.
    /// Accounts list is already updated when the result is received.
    /// </summary>
    event EventHandler<AccountsChangedEventArgs> AccountsChanged;

    /// <summary>
    /// Handlers of AccountsChanged may read the accounts list right away, since it is already
    /// updated when the event fires.
    /// </summary>
    Task StartAsync();
    Task StopAsync();

    /// <summary>
    /// Re-fetches tree structure for an account that already exists in the account set
    /// and updates its tree fields if they have changed.
    /// Used as a fallback when an id-update notification cannot be resolved from
    /// the existing cache (e.g., client is offline at the time of the change).
    /// </summary>
    Task<bool> ResyncAccountIfTreeChangedAsync(long accountId);
}
