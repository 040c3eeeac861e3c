/*
 * Fetches the feature flags as an enumerable of FeatureFlag entities.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.DataAccess.Interfaces;

public interface IFeatureFlagsClient
{
    Task<IEnumerable<FeatureFlag>> GetFeatureFlags();
}
