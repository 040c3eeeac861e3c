/*
 * Event data carrying the added accounts, copied into a new list when it is constructed.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Application.Interfaces;

public class AccountSetAddedEventArgs : EventArgs
{
    public AccountSetAddedEventArgs(IEnumerable<Account> account)
    {
        Accounts = account.ToList();
    }

    public IReadOnlyCollection<Account> Accounts { get; }
}
