/*
 * The first IsUpdateRequiredAsync call starts one update check on the thread pool, and later calls
 * return that same task, finished or not. Exceptions from the update service are logged and become
 * false, so a failed check reads as no update required and is not retried.
 */
using System;
using System.Threading.Tasks;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Builds and caches the update check so repeat callers await the same result.
/// </summary>
public sealed class SessionUpdateCheck : ISessionUpdateCheck
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly IUpdateService _updateService;
    private readonly Lazy<Task<bool>> _check;

    public SessionUpdateCheck(IUpdateService updateService)
    {
        _updateService = updateService;
        // With Lazy's default thread-safe mode, concurrent first callers still share one task.
        _check = new Lazy<Task<bool>>(() => Task.Run(CheckAsync));
    }

    /// <inheritdoc />
    public Task<bool> IsUpdateRequiredAsync()
    {
        return _check.Value;
    }

    private async Task<bool> CheckAsync()
    {
        try
        {
            return await _updateService.IsUpdateRequired().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to check for updates.");
            return false;
        }
    }
}
