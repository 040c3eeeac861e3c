/*
 * Holds a flat set of yes/no capabilities for an account, each a plain settable flag with no logic
 * of its own.
 */
namespace IxraRia.Core.Domain.ValueObjects;

/// <summary>
/// Every flag defaults to false, so a newly constructed instance denies each capability until a
/// value is assigned.
/// </summary>
public class AccountPolicy
{
    public bool CanRead { get; set; }

    public bool CanEdit { get; set; }

    public bool CanCreateInfoRequest { get; set; }

    public bool CanCreateTask { get; set; }

    public bool CanSendMailboxMessage { get; set; }

    public bool CanCreateNote { get; set; }

    public bool CanLoginAs { get; set; }

    public bool CanCreateDocument { get; set; }

    public bool CanCreateDirectory { get; set; }

    public bool CanCreateTimeEntry { get; set; }

    public bool CanCreateCharge { get; set; }

    public bool CanReadBills { get; set; }

    public bool CanReadRecurringInvoices { get; set; }

    public bool CanReadPayments { get; set; }

    public bool CanCreateTag { get; set; }

    public bool CanApplyDirectoryTemplate { get; set; }

    public bool CanBatchDestroy { get; set; }

    public bool CanBatchArchive { get; set; }

    public bool CanBatchRestore { get; set; }

    public bool CanDestroy { get; set; }

    public bool CanArchive { get; set; }

    public bool CanRestore { get; set; }

    public bool CanSendInvitation { get; set; }

    public bool CanReadOrganizers { get; set; }
}
