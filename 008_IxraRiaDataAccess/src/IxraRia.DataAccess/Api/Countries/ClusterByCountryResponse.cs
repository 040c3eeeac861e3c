using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Countries;

public class ClusterByCountryResponse : BaseJsonServerObject<ClusterByCountryResponse>
{
    [JsonProperty("cluster_url")]
    public required string ClusterUrl { get; init; }
}
