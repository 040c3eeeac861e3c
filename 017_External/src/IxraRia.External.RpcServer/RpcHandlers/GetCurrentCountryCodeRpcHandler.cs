/*
 * Returns the country service's current country code to RPC callers.
 */
using IxraRia.Application.Interfaces;

namespace IxraRia.External.RpcServer.RpcHandlers;

public sealed class GetCurrentCountryCodeRpcHandler(ICountryService countryService) : IRpcHandler
{
    public string GetCurrentCountryCode() => countryService.CurrentCountryCode;
}
