using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Countries;

public class CountriesResponse : BaseJsonServerObject<CountriesResponse>
{
    [JsonProperty("countries")]
    public required Country[] Countries { get; init; }
}
