using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Services;

/// <summary>
/// The features of the signed-in firm: its feature flags are fetched once per login and kept for the session.
/// </summary>
internal sealed class ApplicationFeatureService : IApplicationFeatureService
{
    private static readonly IReadOnlyDictionary<string, string> FirmFlagNames = new Dictionary<string, string>
    {
        [ApplicationFeatures.TaxReturnDelivery] = WellKnownFirmFeatureFlagNames.TaxReturnDelivery,
        [ApplicationFeatures.DriveModernApi] = WellKnownFirmFeatureFlagNames.DesktopDriveModernApi,
        [ApplicationFeatures.ConfigureAndSend] = WellKnownFirmFeatureFlagNames.ConfigureAndSend,
    };

    private readonly IFeatureFlagsClient _featureFlagsClient;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly SemaphoreSlim _initLock = new(1, 1);

    private volatile IReadOnlyDictionary<string, bool>? _flags;

    public ApplicationFeatureService(IFeatureFlagsClient featureFlagsClient)
    {
        _featureFlagsClient = featureFlagsClient;
    }

    public async Task EnsureInitialized()
    {
        if (_flags != null)
        {
            return;
        }

        await _initLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_flags != null)
            {
                return;
            }

            var flags = await _featureFlagsClient.GetFeatureFlags().ConfigureAwait(false);
            _flags = flags.GroupBy(x => x.Name).ToDictionary(x => x.Key, x => x.Last().IsEnabled);
            _logger.Info("Feature flags loaded", _flags);
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// A feature is off until the flags are loaded, and when the firm has no flag for it.
    /// </summary>
    public bool IsFeatureEnabled(string featureName)
    {
        var flags = _flags;
        if (flags == null)
        {
            return false;
        }

        var flagName = FirmFlagNames.GetValueOrDefault(featureName, featureName);
        return flags.TryGetValue(flagName, out var isEnabled) && isEnabled;
    }
}
