using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services.Update;

/// <summary>
/// <see cref="ISetupInstaller"/> for platforms that have no installer: an update is found and downloaded,
/// but installing it is refused.
/// </summary>
internal sealed class UnsupportedSetupInstaller : ISetupInstaller
{
    public Task<SetupInstallResult> InstallAsync(string setupFilePath, CancellationToken cancellationToken = default)
    {
        throw new PlatformNotSupportedException($"No setup installer for {Environment.OSVersion.Platform}.");
    }
}
