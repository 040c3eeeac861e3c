using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.Common.RemoteConfig;
using IxraRia.Common.Scheduling;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Services;

/// <summary>
/// Keeps the cached remote configuration current: downloads it every <see cref="AppRemoteConfigLocation.CheckInterval"/>
/// (first when the cached copy is due) and again as soon as the connection returns after a failed download.
/// The readers of the configuration (the Sentry limits) follow the cache file.
/// </summary>
internal sealed class AppRemoteConfigService : IAppRemoteConfigService
{
    private const string JobName = "remote-config";

    private readonly IAppRemoteConfigClient _client;
    private readonly AppRemoteConfigCache _cache;
    private readonly AppRemoteConfigLocation _location;
    private readonly IScheduler _scheduler;
    private readonly TimeProvider _timeProvider;
    private readonly INetworkStatusService _networkStatusService;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);

    private IScheduledJob? _job;
    private volatile bool _lastDownloadFailed;

    public AppRemoteConfigService(IAppRemoteConfigClient client, AppRemoteConfigCache cache,
        AppRemoteConfigLocation location, IScheduler scheduler, TimeProvider timeProvider,
        INetworkStatusService networkStatusService)
    {
        _client = client;
        _cache = cache;
        _location = location;
        _scheduler = scheduler;
        _timeProvider = timeProvider;
        _networkStatusService = networkStatusService;
    }

    public async Task StartAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_job != null)
            {
                throw new InvalidOperationException("The remote configuration is already followed.");
            }

            var cached = _cache.ReadOrNull();
            var firstRunAfter = TimeSpan.Zero;
            if (cached != null)
            {
                var dueIn = cached.DownloadedAt + _location.CheckInterval - _timeProvider.GetUtcNow();
                firstRunAfter = dueIn > TimeSpan.Zero ? dueIn : TimeSpan.Zero;
            }

            _networkStatusService.Changed += OnNetworkStatusChanged;
            _job = _scheduler.Schedule(JobName, _location.CheckInterval, DownloadAsync, firstRunAfter);
            _logger.Info("Following the remote configuration", _location.ConfigUri, _location.CheckInterval,
                cached?.DownloadedAt, firstRunAfter);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_job == null)
            {
                return;
            }

            _networkStatusService.Changed -= OnNetworkStatusChanged;
            await _job.CancelAsync().ConfigureAwait(false);
            _job = null;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    private async Task DownloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var configJson = await _client.DownloadAsync(cancellationToken).ConfigureAwait(false);
            _lastDownloadFailed = false;
            if (configJson == null)
            {
                _logger.Info("No remote configuration is published; the cached one stays.", _location.ConfigUri);
                return;
            }

            var config = _cache.Write(configJson, _timeProvider.GetUtcNow());
            _logger.Info("Remote configuration downloaded", config);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _lastDownloadFailed = true;
            _logger.Warn(ex, "Failed to download the remote configuration; the cached one stays.", _location.ConfigUri);
        }
    }

    private void OnNetworkStatusChanged(object? sender, NetworkStatusEventArgs e)
    {
        if (e.IsConnected && _lastDownloadFailed)
        {
            _job?.TryRunNow();
        }
    }
}
