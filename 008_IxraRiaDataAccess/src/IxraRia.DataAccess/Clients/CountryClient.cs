/*
 * Fetches the caller's country code, the country list and the cluster host for a given country
 * through the API wrapper. None of these calls uses a cache, the lock or a connection check.
 */
using System.Threading.Tasks;
using IxraRia.DataAccess.Api.Countries;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients;

internal class CountryClient : ClientBase, ICountryClient
{
    public CountryClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper) : base(connectionState, apiCallWrapper)
    {
    }

    public async Task<string> GetCurrentCountryCode()
    {
        // Each method returns a single field of the response unchanged.
        var response = await ApiCallWrapper.ExecuteApiCall(x => x.GetGeoInfoCountry(), false);

        return response.Location.CountryCode;
    }

    public async Task<Country[]> GetCountries()
    {
        var response = await ApiCallWrapper.ExecuteApiCall(x => x.GetCountries(), false);

        return response.Countries;
    }

    public async Task<string> GetClusterHost(string countryIsoCode)
    {
        var response = await ApiCallWrapper.ExecuteApiCall(x => x.GetClusterHostByCountry(countryIsoCode), false);

        return response.ClusterUrl;
    }
}
