using Microsoft.Extensions.DependencyInjection;
using IxraRia.Analytics;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Events;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Initialization;

/// <summary>
/// Starts the application's services step by step (<see cref="ApplicationInitState"/>), announcing each step with
/// <see cref="ApplicationInitProgressEvent"/>. A step that fails stops the start with its error in
/// <see cref="State"/>; <see cref="Continue"/> runs it again and goes on. What was started is stopped in reverse
/// order by <see cref="StopAsync"/>.
/// </summary>
internal sealed class ApplicationStartup : IApplicationInitializer, IStartedServices
{
    private static readonly ApplicationInitState[] Steps =
    [
        ApplicationInitState.InitNetworkStatus,
        ApplicationInitState.TriggerServices,
        ApplicationInitState.MigrateStorage,
        ApplicationInitState.CheckingForUpdates,
        ApplicationInitState.InitClusterInfo,
        ApplicationInitState.RestoreSession,
        ApplicationInitState.InitRpc,
        ApplicationInitState.InitFinalizing,
        ApplicationInitState.InitFinished,
    ];

    private readonly IServiceProvider _services;
    private readonly IEventBus _eventBus;
    private readonly IAppStateController _appStateController;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private readonly Stack<(string Name, Func<CancellationToken, Task> Stop)> _started = new();
    private readonly object _startedLock = new();

    private volatile ApplicationInitStateInfo _state = new();
    private int _analyticsStarted;

    public ApplicationStartup(IServiceProvider services, IEventBus eventBus, IAppStateController appStateController)
    {
        _services = services;
        _eventBus = eventBus;
        _appStateController = appStateController;
    }

    public ApplicationInitStateInfo State => _state;

    public bool IsInitialized => _state.Value == ApplicationInitState.InitFinished;

    public async Task Start(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _analyticsStarted, 1) == 0)
        {
            var analyticsService = Get<IAnalyticsService>();
            ApplicationAnalytics.InitService(analyticsService);
            Started("analytics", _ => analyticsService.FinalizeAsync());
        }

        await RunFromAsync(ApplicationInitState.InitNetworkStatus, cancellationToken).ConfigureAwait(false);
    }

    public Task Continue(CancellationToken cancellationToken)
    {
        var state = _state;
        var next = state.Value == ApplicationInitState.Default ? ApplicationInitState.InitNetworkStatus : state.Value;
        return RunFromAsync(next, cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            (string Name, Func<CancellationToken, Task> Stop) started;
            lock (_startedLock)
            {
                if (!_started.TryPop(out started))
                {
                    return;
                }
            }

            try
            {
                _logger.Info("Stopping", started.Name);
                await started.Stop(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to stop a started service.", started.Name);
            }
        }
    }

    private async Task RunFromAsync(ApplicationInitState first, CancellationToken cancellationToken)
    {
        await _runLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var step in Steps.SkipWhile(step => step != first))
            {
                if (IsInitialized)
                {
                    return;
                }

                SetState(new ApplicationInitStateInfo { Value = step });
                try
                {
                    await RunStepAsync(step, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Application initialization failed.", step);
                    SetState(new ApplicationInitStateInfo { Value = step, Error = ex });
                    return;
                }
            }
        }
        finally
        {
            _runLock.Release();
        }
    }

    private async Task RunStepAsync(ApplicationInitState step, CancellationToken cancellationToken)
    {
        switch (step)
        {
            case ApplicationInitState.InitNetworkStatus:
                // The network status follows the requests from here on; the first one tells whether the backend answers.
                _ = Get<INetworkStatusService>();
                await Get<IDataAccessWrapper>().GetPingServiceClient().Ping().ConfigureAwait(false);
                break;

            case ApplicationInitState.TriggerServices:
                await TriggerServicesAsync().ConfigureAwait(false);
                break;

            case ApplicationInitState.MigrateStorage:
                _services.GetService<ILegacyStorageMigrationService>()?.RunIfNeeded();
                _services.GetService<IUploadHistoryPre4_10MigrationService>()?.RunIfNeeded();
                break;

            case ApplicationInitState.CheckingForUpdates:
                // A build below the minimal supported version is reported by the update service's UpdateRequired.
                await Get<IUpdateService>().CheckForUpdates().ConfigureAwait(false);
                break;

            case ApplicationInitState.InitClusterInfo:
                await Get<ICountryService>().LoadAsync().ConfigureAwait(false);
                break;

            case ApplicationInitState.RestoreSession:
                // The modules listen for the sign-in (the uploads restart theirs on it), so they start before a stored
                // session is restored.
                var moduleManager = Get<IApplicationModuleManager>();
                await moduleManager.InitializeAsync(cancellationToken).ConfigureAwait(false);
                Started("modules", moduleManager.ShutdownAsync);

                await RestoreSessionAsync().ConfigureAwait(false);
                break;

            case ApplicationInitState.InitRpc:
                var rpcServer = _services.GetService<IApplicationRpcServer>();
                if (rpcServer != null)
                {
                    await rpcServer.Start(cancellationToken).ConfigureAwait(false);
                    Started("rpc server", rpcServer.Stop);
                }

                break;

            case ApplicationInitState.InitFinalizing:
                if (_appStateController.CurrentState.Lifecycle == AppLifecycleState.StartingUp)
                {
                    _appStateController.SetLifecycle(AppLifecycleState.Running);
                }

                break;

            case ApplicationInitState.InitFinished:
                _logger.Info("Application initialized.");
                break;
        }
    }

    private async Task TriggerServicesAsync()
    {
        var orchestrator = Get<AppStateOrchestrator>();
        Started("app state orchestrator", _ =>
        {
            orchestrator.Dispose();
            return Task.CompletedTask;
        });

        var revocationQueue = Get<IAuthTokenRevocationQueue>();
        revocationQueue.ProcessInBackground();
        Started("token revocation", revocationQueue.ProcessPendingAsync);

        var remoteConfigService = Get<IAppRemoteConfigService>();
        await remoteConfigService.StartAsync().ConfigureAwait(false);
        Started("remote config", _ => remoteConfigService.StopAsync());

        var updateNotificationsService = Get<IUpdateNotificationsService>();
        await updateNotificationsService.StartAsync().ConfigureAwait(false);
        Started("update notifications", _ => updateNotificationsService.StopAsync());

        // The diagnostic report, sent by itself a while after the start and then periodically.
        Get<ReportAutomation>().Start();

        var autostartService = Get<IAutostartService>();
        if (autostartService.IsSupported)
        {
            autostartService.EnsureRegistered();
        }
    }

    private async Task RestoreSessionAsync()
    {
        var sessionPauseService = Get<ISessionPauseService>();
        if (await sessionPauseService.TryProcessPausedSessionLogOut().ConfigureAwait(false))
        {
            return;
        }

        if (await Get<ILoginService>().TryLogInWithExistingSession().ConfigureAwait(false))
        {
            sessionPauseService.RestorePauseAfterLogin();
        }
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private void Started(string name, Func<CancellationToken, Task> stop)
    {
        lock (_startedLock)
        {
            _started.Push((name, stop));
        }
    }

    private void SetState(ApplicationInitStateInfo state)
    {
        _state = state;
        _logger.Info("Application initialization", state.Value, state.Error?.Message);
        _eventBus.Publish(new ApplicationInitProgressEvent(state));
    }
}
