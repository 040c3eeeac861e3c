/*
 * Lists the ISO code of each country the country service holds, in its order.
 */
using IxraRia.Application.Interfaces;

namespace IxraRia.External.RpcServer.RpcHandlers;

public sealed class GetLoadedCountryCodesRpcHandler(ICountryService countryService) : IRpcHandler
{
    public IReadOnlyList<string> GetLoadedCountryCodes()
    {
        return countryService.Countries.Select(country => country.IsoCode).ToList();
    }
}
