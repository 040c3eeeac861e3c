/*
 * Holds one listing of accounts under "clients". The total count and page count are in "meta",
 * with the same totals in the same shape under "no_filters_meta".
 */
using Newtonsoft.Json;
using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Accounts;

public class AccountsGetResponse : BaseJsonServerObject<AccountsGetResponse>
{
	[JsonProperty("clients")]
	public List<Account> Accounts { get; init; }

	[JsonProperty("meta")]
	public MetaDto Meta { get; init; }

	[JsonProperty("no_filters_meta")]
	public MetaDto NoFiltersMeta { get; init; }

	/// <summary>
	/// Returns the list reordered by the NaturalSort extension, keyed on each account's ToString
	/// text.
	/// </summary>
	internal static List<Account> Convert(List<Account> clients)
	{
		clients = clients.NaturalSort(x => x.ToString());
		return clients;
	}

	public class MetaDto
	{
		[JsonProperty("total_count")]
		public required int TotalCount { get; init; }

		[JsonProperty("total_pages")]
		public required int TotalPages { get; init; }
	}
}
