/*
 * Provides the current country code, the list of countries, and a cluster host for a given ISO
 * country code.
 */
using IxraRia.DataAccess.Api.Countries;

namespace IxraRia.DataAccess.Interfaces;

public interface ICountryClient
{
    Task<string>  GetCurrentCountryCode();
    Task<Country[]> GetCountries();
    Task<string> GetClusterHost(string countryIsoCode);
}
