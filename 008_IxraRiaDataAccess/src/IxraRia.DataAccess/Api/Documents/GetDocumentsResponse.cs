/*
 * Wraps a v1 document listing. Required.Always makes parsing fail when the documents key is
 * missing or null.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Documents;

public class GetDocumentsResponse : BaseJsonServerObject<GetDocumentsResponse>
{
    [JsonProperty("documents", Required = Required.Always)]
    public required List<GetDocumentsItem> Documents { get; init; }
}
