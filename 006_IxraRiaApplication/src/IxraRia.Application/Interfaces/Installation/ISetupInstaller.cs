/*
 * Runs a setup file asynchronously and reports the outcome as a SetupInstallResult.
 */
using IxraRia.Application.Services.Update;

namespace IxraRia.Application.Interfaces;

public interface ISetupInstaller
{
    Task<SetupInstallResult> InstallAsync(string setupFilePath, CancellationToken cancellationToken = default);
}
