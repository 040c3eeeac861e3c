/*
 * Checks for updates and newer versions, reports required or critical updates through events and
 * flags, and restarts into the installer; RestartAndUpdate defaults to a user-requested trigger.
 */
using IxraRia.Application.Services;
using IxraRia.Application.Services.Update;

namespace IxraRia.Application.Interfaces;

public interface IUpdateService
{
    event Action UpdateRequired;

    event Action<string> NewerVersionFound;

    bool IsSelfInstallEnabled { get; }

    bool HasCriticalUpdate { get; }

    Task<bool> CheckForUpdates();
    Task<NewVersionInfo> CheckForNewVersion(CancellationToken cancellationToken = default);
    Task<SetupInstallResult> RestartAndUpdate(UpdateTrigger trigger = UpdateTrigger.UserRequested);
    Task<bool> IsUpdateRequired();
}
