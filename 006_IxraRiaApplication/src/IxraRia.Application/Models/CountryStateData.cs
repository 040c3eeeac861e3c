/*
 * Newtonsoft JSON model for "countries" and "current_country_code"; each stays null when absent.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.Countries;

namespace IxraRia.Application.Models;

public class CountryStateData
{
    [JsonProperty("countries")]
    public Country[]? Countries { get; set; }

    [JsonProperty("current_country_code")]
    public string? CurrentCountryCode { get; set; }
}
