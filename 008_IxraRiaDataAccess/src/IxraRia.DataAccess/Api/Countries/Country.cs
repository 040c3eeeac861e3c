using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Countries;

public class Country
{
    [JsonProperty("iso_code")]
    public required string IsoCode { get; init; }

    [JsonProperty("name")]
    public required string Name { get; init; }
}
