/*
 * Maps an account received from the API into the core domain Account entity. ConvertAccount copies
 * each scalar field one to one. It hands the nested permission policy to the private
 * ConvertAccountPolicy, which builds the domain AccountPolicy value object flag by flag.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.DataAccess.Api.Accounts;

public static class AccountConverters
{
	/// <summary>
	/// A null Policy in the response stays null on the entity rather than becoming a policy with
	/// every flag false. A null accountResponse is dereferenced directly and throws
	/// NullReferenceException.
	/// </summary>
	public static Core.Domain.Entities.Account ConvertAccount(Accounts.Account accountResponse)
	{
		var account = new Core.Domain.Entities.Account
		{
			Id = accountResponse.Id,
			Code = accountResponse.Code,
			FullName = accountResponse.FullName,
			Status = accountResponse.Status,
			Email = accountResponse.Email,
			Url = accountResponse.Url,
			CreatedAt = accountResponse.CreatedAt,
			UpdatedAt = accountResponse.UpdatedAt,
			TreeNodesUpdatedAt = accountResponse.TreeNodesUpdatedAt,
			IsArchived = accountResponse.IsArchived,
			Policy = accountResponse.Policy == null ? null : ConvertAccountPolicy(accountResponse.Policy),
		};

		return account;
	}

	/// <summary>
	/// Copies all 24 permission flags by name. A flag added to the API AccountPolicy is not carried
	/// over until it is also assigned here.
	/// </summary>
	private static Core.Domain.ValueObjects.AccountPolicy ConvertAccountPolicy(Accounts.AccountPolicy accountPolicy)
	{
		var accountPolicyConverted =  new Core.Domain.ValueObjects.AccountPolicy
		{
			CanApplyDirectoryTemplate = accountPolicy.CanApplyDirectoryTemplate,
			CanArchive = accountPolicy.CanArchive,
			CanBatchArchive = accountPolicy.CanBatchArchive,

			CanBatchDestroy = accountPolicy.CanBatchDestroy,
			CanBatchRestore = accountPolicy.CanBatchRestore,
			CanCreateCharge = accountPolicy.CanCreateCharge,

			CanCreateDirectory = accountPolicy.CanCreateDirectory,
			CanCreateDocument = accountPolicy.CanCreateDocument,

			CanCreateInfoRequest = accountPolicy.CanCreateInfoRequest,
			CanCreateNote = accountPolicy.CanCreateNote,

			CanCreateTag = accountPolicy.CanCreateTag,
			CanCreateTask = accountPolicy.CanCreateTask,
			CanCreateTimeEntry = accountPolicy.CanCreateTimeEntry,
			CanDestroy = accountPolicy.CanDestroy,
			CanEdit = accountPolicy.CanEdit,

			CanLoginAs = accountPolicy.CanLoginAs,
			CanRead = accountPolicy.CanRead,
			CanReadBills = accountPolicy.CanReadBills,

			CanReadOrganizers = accountPolicy.CanReadOrganizers,
			CanReadPayments = accountPolicy.CanReadPayments,
			CanReadRecurringInvoices = accountPolicy.CanReadRecurringInvoices,
			CanRestore = accountPolicy.CanRestore,
			CanSendInvitation = accountPolicy.CanSendInvitation,
			CanSendMailboxMessage = accountPolicy.CanSendMailboxMessage,
		};
		
		return accountPolicyConverted;
	}
}
