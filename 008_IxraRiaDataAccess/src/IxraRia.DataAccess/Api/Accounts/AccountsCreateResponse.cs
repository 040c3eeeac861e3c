/*
 * Holds the server's reply to account creation, with the created account under the "client" key.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Accounts;

public class AccountsCreateResponse : BaseJsonServerObject<AccountsCreateResponse>
{
	[JsonProperty("client")]
	public required Account Account { get; init; }
}
