/*
 * Event data pairing a change type with the changed accounts and their ids; both lists are stored
 * as passed, not copied, and can be replaced through init.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Application.Interfaces;

public class AccountsChangedEventArgs(
    AccountChangeType changeType,
    List<Account> changedAccounts,
    List<long> changedAccountIds) : EventArgs
{
    public AccountChangeType ChangeType { get; init; } = changeType;

    public List<Account> ChangedAccounts { get; init; } = changedAccounts;

    public List<long> ChangedAccountIds { get; init; } = changedAccountIds;
}
