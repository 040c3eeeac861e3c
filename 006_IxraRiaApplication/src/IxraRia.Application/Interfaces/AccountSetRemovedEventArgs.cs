/*
 * Event data carrying the removed account ids, copied into a new list when it is constructed.
 */
namespace IxraRia.Application.Interfaces;

public class AccountSetRemovedEventArgs : EventArgs
{
    public AccountSetRemovedEventArgs(IEnumerable<long> accountIds)
    {
        AccountIds = accountIds.ToList();
    }

    public IReadOnlyCollection<long> AccountIds { get; }
}
