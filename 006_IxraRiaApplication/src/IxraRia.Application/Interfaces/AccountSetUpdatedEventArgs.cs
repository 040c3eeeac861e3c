/*
 * Event data carrying the updated accounts, copied into a new list when it is constructed.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Application.Interfaces;

public class AccountSetUpdatedEventArgs : EventArgs
{
    public AccountSetUpdatedEventArgs(IEnumerable<Account> accounts)
    {
        Accounts = accounts.ToList();
    }

    public IReadOnlyCollection<Account> Accounts { get; }
}
