/*
 * Holds one fetched account under the "client" key; unlike the create response, Account is not
 * required.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Accounts;

public class SingleAccountGetResponse : BaseJsonServerObject<SingleAccountGetResponse>
{
	[JsonProperty("client")]
	public Account Account { get; init; }
}
