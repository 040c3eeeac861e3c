/*
 * Reads the firm's feature flags through the API wrapper and maps each entry's name and enabled
 * state to a FeatureFlag, with no cache, lock or connection check.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients;

internal class FeatureFlagsClient : ClientBase, IFeatureFlagsClient
{
    public FeatureFlagsClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper) : base(connectionState, apiCallWrapper)
    {
    }

    public async Task<IEnumerable<FeatureFlag>> GetFeatureFlags()
    {
        var response = await ApiCallWrapper.ExecuteApiCall(x => x.GetFirmFeatureFlags());
        // The projection is lazy, so entries are mapped only when the caller enumerates.
        return response.FeatureFlags.Select(x => new FeatureFlag
        {
            Name = x.Name,
            IsEnabled = x.Enabled
        });
    }
}
