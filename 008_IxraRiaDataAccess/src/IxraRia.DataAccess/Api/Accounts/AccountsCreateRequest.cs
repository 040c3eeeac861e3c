/*
 * Defines the body sent to the server to create an account, serialized by Newtonsoft.Json under
 * snake_case keys. Nested types describe client assignments, user entries, the contacts invitation
 * and contacts. On the outer type only AccountName is marked required, so an object initializer
 * must set it while the other members may stay null.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Accounts;

internal class AccountsCreateRequest : BaseJsonServerObject<AccountsCreateRequest>
{
	[JsonProperty("account_name")]
	public required string AccountName { get; init; }

	[JsonProperty("client_assignments_attributes")]
	public List<ClientAssignmentsAttribute> ClientAssignmentsAttributes { get; init; }

	[JsonProperty("client_users_attributes")]
	public string[] ClientUsersAttributes { get; init; }

	/// <summary>
	/// ContactIds and Contacts use set rather than init, so they can be filled in after the object
	/// is constructed.
	/// </summary>
	[JsonProperty("contact_ids")]
	public string[] ContactIds { get; set; }

	[JsonProperty("directory_template_id")]
	public string DirectoryTemplateId { get; init; }

	[JsonProperty("tag_ids")]
	public string[] TagIds { get; init; }

	[JsonProperty("contacts_invitation")]
	public ContactsInvitationDto ContactsInvitation { get; init; }

	[JsonProperty("custom_fields")]
	public string[] CustomFields { get; init; }

	[JsonProperty("users_attributes")]
	public List<UsersAttribute> UsersAttributes { get; init; }

	[JsonProperty("first_name")]
	public string FirstName { get; init; }

	[JsonProperty("last_name")]
	public string LastName { get; init; }

	[JsonProperty("company_name")]
	public string CompanyName { get; init; }
	
	[JsonProperty("account_type")]
	public string AccountType { get; init; }

	[JsonProperty("contacts")]
	public List<Contact> Contacts { get; set; }

	public class ClientAssignmentsAttribute
	{
		[JsonProperty("actor_id")]
		public required long ActorId { get; init; }

		[JsonProperty("actor_type")]
		public required string ActorType { get; init; }
	}

	/// <summary>
	/// Required.Always makes Newtonsoft.Json reject a JSON object for this type that lacks the
	/// email key. This check is in addition to the C# required modifier, which only binds object
	/// initializers.
	/// </summary>
	public class UsersAttribute
	{
		[JsonProperty("email", Required = Required.Always)]
		public required string Email { get; init; }
	}

	public class ContactsInvitationDto
	{
		[JsonProperty("message", Required = Required.Always)]
		public required string Message { get; init; }

		[JsonProperty("send")]
		public bool Send { get; init; }
	}

	public class Contact
	{
		[JsonProperty("contact_name")]
		public required string ContactName { get; init; }

		[JsonProperty("first_name")]
		public string FirstName { get; init; }

		[JsonProperty("last_name")]
		public string LastName { get; init; }

		[JsonProperty("company_name")]
		public string CompanyName { get; init; }

		[JsonProperty("email")]
		public required string Email { get; init; }
	}
}
