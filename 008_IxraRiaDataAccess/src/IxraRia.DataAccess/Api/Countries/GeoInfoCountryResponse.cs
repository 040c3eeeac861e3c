using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Countries;

public class GeoInfoCountryResponse : BaseJsonServerObject<GeoInfoCountryResponse>
{
    [JsonProperty("location")]
    public required LocationDto Location { get; init; }

    public class LocationDto
    {
        [JsonProperty("country_code")]
        public required string CountryCode { get; init; }
    }
}
