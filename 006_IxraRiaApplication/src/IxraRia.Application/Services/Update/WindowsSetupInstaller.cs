/*
 * Starts the downloaded setup file through the shell and returns right away, without waiting for
 * it or observing cancellation after the first check. Any exception from starting it is logged and
 * returned as Failed with its message, so callers get a result rather than an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services.Update;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services.Update;

using ILogger = IxraRia.Common.Logging.ILogger;
using LogManager = IxraRia.Common.Logging.LogManager;

/// <summary>
/// Installs an update on Windows by running the downloaded setup file.
/// </summary>
[SupportedOSPlatform("windows")]
[Localizable(false)]
internal sealed class WindowsSetupInstaller : ISetupInstaller
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public Task<SetupInstallResult> InstallAsync(string setupFilePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            _logger.Info("Starting setup file...", setupFilePath);

            // Shell execute lets the OS open the file by its association, so setup files that are
            // not executables also start.
            var processStartInfo = new ProcessStartInfo(setupFilePath)
            {
                UseShellExecute = true
            };

            // Start can return null under shell execute when no new process is created. Disposing
            // releases only the handle; the setup keeps running.
            using var process = Process.Start(processStartInfo);
            if (process is null)
            {
                return Task.FromResult(SetupInstallResult.Failed($"Failed to start '{setupFilePath}'."));
            }

            return Task.FromResult(new SetupInstallResult(SetupInstallOutcome.HandedOff, setupFilePath));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start the setup file.", setupFilePath);
            return Task.FromResult(SetupInstallResult.Failed(ex.Message));
        }
    }
}
