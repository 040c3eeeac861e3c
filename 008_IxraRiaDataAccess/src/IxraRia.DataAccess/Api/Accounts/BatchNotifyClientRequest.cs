/*
 * Request body listing, under "document_ids", the documents to cover in a batch client
 * notification.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Accounts;

public class BatchNotifyClientRequest : BaseJsonServerObject<BatchNotifyClientRequest>
{
	[JsonProperty("document_ids")]
	public required IReadOnlyCollection<long> DocumentIds { get; init; }
}
