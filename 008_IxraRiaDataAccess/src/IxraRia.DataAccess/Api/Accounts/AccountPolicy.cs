/*
 * Describes the JSON shape of an account's permission set, one boolean per snake_case key.
 * Newtonsoft.Json reads it, and AccountConverters.ConvertAccountPolicy maps it field by field into
 * the domain policy. A key absent from the JSON leaves its property at false, the default for
 * bool, so a missing permission reads the same as an explicit false.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Accounts;

public class AccountPolicy
{
	/// <summary>
	/// The JsonProperty names must match the server keys exactly; the C# names only need to match
	/// what ConvertAccountPolicy reads.
	/// </summary>
	[JsonProperty("can_read")]
	public bool CanRead { get; init; }

	[JsonProperty("can_edit")]
	public bool CanEdit { get; init; }

	[JsonProperty("can_create_info_request")]
	public bool CanCreateInfoRequest { get; init; }

	[JsonProperty("can_create_task")]
	public bool CanCreateTask { get; init; }

	[JsonProperty("can_send_mailbox_message")]
	public bool CanSendMailboxMessage { get; init; }

	[JsonProperty("can_create_note")]
	public bool CanCreateNote { get; init; }

	[JsonProperty("can_login_as")]
	public bool CanLoginAs { get; init; }

	[JsonProperty("can_create_document")]
	public bool CanCreateDocument { get; init; }

	[JsonProperty("can_create_directory")]
	public bool CanCreateDirectory { get; init; }

	[JsonProperty("can_create_time_entry")]
	public bool CanCreateTimeEntry { get; init; }

	[JsonProperty("can_create_charge")]
	public bool CanCreateCharge { get; init; }

	[JsonProperty("can_read_bills")]
	public bool CanReadBills { get; init; }

	[JsonProperty("can_read_recurring_invoices")]
	public bool CanReadRecurringInvoices { get; init; }

	[JsonProperty("can_read_payments")]
	public bool CanReadPayments { get; init; }

	[JsonProperty("can_create_tag")]
	public bool CanCreateTag { get; init; }

	[JsonProperty("can_apply_directory_template")]
	public bool CanApplyDirectoryTemplate { get; init; }

	/// <summary>
	/// The batch flags are independent of the single-item CanDestroy, CanArchive and CanRestore
	/// flags below, and each is copied separately.
	/// </summary>
	[JsonProperty("can_batch_destroy")]
	public bool CanBatchDestroy { get; init; }
	
	[JsonProperty("can_batch_archive")]
	public bool CanBatchArchive { get; init; }

	[JsonProperty("can_batch_restore")]
	public bool CanBatchRestore { get; init; }

	[JsonProperty("can_destroy")]
	public bool CanDestroy { get; init; }

	[JsonProperty("can_archive")]
	public bool CanArchive { get; init; }

	[JsonProperty("can_restore")]
	public bool CanRestore { get; init; }

	[JsonProperty("can_send_invitation")]
	public bool CanSendInvitation { get; init; }

	[JsonProperty("can_read_organizers")]
	public bool CanReadOrganizers { get; init; }
}
