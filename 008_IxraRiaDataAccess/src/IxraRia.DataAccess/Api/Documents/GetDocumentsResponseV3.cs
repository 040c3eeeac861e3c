/*
 * Wraps one page of the v3 document listing: the DocumentV3 entries plus paging counters under
 * "meta".
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Documents;

public class GetDocumentsResponseV3 : BaseJsonServerObject<GetDocumentsResponseV3>
{
    /// <summary>
    /// Documents has a setter, unlike the other members, so the list can be replaced after parsing.
    /// </summary>
    [JsonProperty("documents")]
    public required List<DocumentV3> Documents { get; set; }

    [JsonProperty("meta")]
    public required Meta MetaInfo { get; init; }

    /// <summary>
    /// Comparing CurrentPage with TotalPages tells whether more pages remain to be fetched.
    /// </summary>
    public class Meta
    {
        [JsonProperty("total_count")]
        public required int TotalCount { get; init; }
        [JsonProperty("total_pages")]
        public required int TotalPages { get; init; }
        [JsonProperty("current_page")]
        public required int CurrentPage { get; init; }
    }
}
