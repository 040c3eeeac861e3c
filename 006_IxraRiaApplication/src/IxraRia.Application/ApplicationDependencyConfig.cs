/*
 * Describes the application's services in one ServiceCollection, mapping each interface to a
 * concrete type, a factory lambda or a ready instance, with a singleton, scoped or transient
 * lifetime. Factory lambdas run only when their service is first resolved, so registration order
 * does not matter. For example, the remote config service asks for AppRemoteConfigLocation, which
 * is registered after it. Many scoped data clients and caches are served from the one singleton
 * IDataAccessWrapper. Several interfaces are forwarded to a single concrete registration so they
 * share one object, and the finished collection is exposed through Dependencies.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using IxraRia.Analytics;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Authorization;
using IxraRia.Application.Feedback;
using IxraRia.Application.Feedback.Installation;
using IxraRia.Application.Feedback.Logs;
using IxraRia.Application.Feedback.ProgramData;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Application.Services.Update;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.EventBus;
using IxraRia.Common.RemoteConfig;
using IxraRia.Common.Scheduling;
using IxraRia.DataAccess;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Configuration;
using IxraRia.Configuration.Deployment;
using IxraRia.Core.Domain.Repositories;
using IxraRia.DataAccess.Repositories;
using IxraRia.Application.Feedback.EventLogs;
using IxraRia.Application.Feedback.SystemDiagnostics;

namespace IxraRia.Application
{
    /// <summary>
    /// Forwarding registrations such as IAppStateProvider, IUserInfo, IGracefulShutdown,
    /// IShutdownProgress, IStartedServices and IApplicationInitializer resolve another registered
    /// service instead of constructing anything. Each of them therefore returns the same singleton
    /// as AppStateController, AuthorizationState, ApplicationShutdownCoordinator or
    /// ApplicationStartup. Replacing one of those targets with a direct registration would split
    /// that shared state into two objects.
    /// </summary>
    public class ApplicationDependencyConfig : IDependencyConfig
    {
        /// <summary>
        /// The initializer runs once per ApplicationDependencyConfig instance, and the getter
        /// always returns that same collection. The scoped client and cache registrations all
        /// resolve the singleton IDataAccessWrapper, so every scope receives that one wrapper or
        /// the caches it hands out. AppRemoteConfigLocation is Qa when IAppEnvironment.IsQa is true
        /// and Prod otherwise, and its ConfigUri builds the remote config client. Token revocations
        /// are stored in a file under IApplicationSetup.ApplicationFolder. The event logs collector
        /// is given a LookBack of seven days and a MaxEvents of 5000. ICountryStorage is transient,
        /// so its factory runs on every resolution.
        /// </summary>
        public IServiceCollection Dependencies { get; } =
            new ServiceCollection()
                .AddSingleton(TimeProvider.System)
                .AddSingleton<IEventBus, EventBus>()
                .AddSingleton<INetworkStatusService, NetworkStatusService>()
                .AddSingleton<IDeviceFingerprintService>(_ => DeviceFingerprintServiceFactory.Create())
                .AddSingleton<IApplicationSetup, DefaultApplicationSetup>()
        .AddSingleton<IUpdateConfigProvider, UpdateConfigProvider>()
        .AddSingleton<IAppEnvironment, FileAppEnvironment>()
        .AddSingleton<IAppRemoteConfigService>(provider => new AppRemoteConfigService(
            provider.GetRequiredService<IAppRemoteConfigClient>(),
            new AppRemoteConfigCache(IxraRia.Configuration.ApplicationInfo.IxraRiaData.RemoteConfigCachePath),
            provider.GetRequiredService<AppRemoteConfigLocation>(),
            provider.GetRequiredService<IScheduler>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<INetworkStatusService>()))
        .AddSingleton<AppRemoteConfigLocation>(provider => provider.GetRequiredService<IAppEnvironment>().IsQa
            ? AppRemoteConfigLocation.Qa
            : AppRemoteConfigLocation.Prod)
        .AddSingleton<IAppRemoteConfigClient>(provider => DataAccess.DataAccess.CreateAppRemoteConfigClient(
            provider.GetRequiredService<AppRemoteConfigLocation>().ConfigUri,
            provider.GetRequiredService<IConnectionInfo>().UserAgent))
                .AddScoped<IFeatureFlagsClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddSingleton<IUpdateNotificationsService>(provider =>
                    new UpdateNotificationsService(
                        provider.GetRequiredService<IUpdateService>(),
                        provider.GetRequiredService<IApplicationSetup>().UpdateConfig,
                        provider.GetRequiredService<IScheduler>()))

                .AddSingleton<IScheduler>(provider => new WallClockScheduler(
                    provider.GetRequiredService<TimeProvider>()))
                .AddSingleton<ITimeProvider, SystemTimeProvider>()
                .AddScoped<ICountryClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IStorageDownloadClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IUploadClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IDocumentClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IDirectoryClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IAccountClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IPingServiceClient>(provider => provider.GetRequiredService<IDataAccessWrapper>())
                .AddScoped<IDocumentCache>(provider => provider.GetRequiredService<IDataAccessWrapper>().GetDocumentCache())
                .AddScoped<IDirectoryCache>(provider => provider.GetRequiredService<IDataAccessWrapper>().GetDirectoryCache())
                .AddScoped<IAccountCache>(provider => provider.GetRequiredService<IDataAccessWrapper>().GetAccountCache())
                .AddSingleton<ICountryService, CountryService>()
                .AddScoped<IDocumentRepository, DocumentRepository>()
                .AddScoped<IDirectoryRepository, DirectoryRepository>()
                .AddScoped<IApplicationFeatureService, ApplicationFeatureService>()
                .AddScoped<IAccountsService, AccountsService>()
                .AddScoped<IAccountsTracker, AccountsTracker>()
                .AddScoped<IReconnectReindexTolerance, ReconnectReindexTolerance>()
                .AddSingleton<IOpenInWebService, OpenInWebService>()
                .AddSingleton<IDocumentActionsService, DocumentActionsService>()
                .AddSingleton<IUpdateService>(provider =>
                {
                    // IUpdateService is a singleton, so this block runs once, on first resolution.
                    // Everything it gathers stays bound to that one UpdateService for the
                    // provider's lifetime.
                    var dataAccessWrapper = provider.GetRequiredService<IDataAccessWrapper>();
                    var setup = provider.GetRequiredService<IApplicationSetup>();
                    // UpdateConfig is read a single time here and passed as a value, not re-read
                    // later. IUpdateNotificationsService reads the same property on its own first
                    // resolution.
                    var updateConfig = setup.UpdateConfig;
                    // The installer comes from SetupInstallerFactory.Create and the shutdown
                    // handler from EnvironmentApplicationShutdown, both registered below as
                    // singletons.
                    var setupInstaller = provider.GetRequiredService<ISetupInstaller>();
                    var shutdown = provider.GetRequiredService<IApplicationShutdown>();

                    // The update client is not registered in the container; it is taken from the
                    // data access wrapper resolved above.
                    return new UpdateService(
                        dataAccessWrapper.GetUpdateClient(),
                        updateConfig,
                        setupInstaller,
                        shutdown);
                })
                .AddSingleton<IApplicationShutdown, EnvironmentApplicationShutdown>()
                .AddSingleton<ISetupInstaller>(_ => SetupInstallerFactory.Create())
                .AddSingleton<IEmailService, EmailService>()
                .AddSingleton<IConnectionInfo>(ConnectionInfoFactory.Create)
                .AddSingleton<IDataAccessWrapper, DataAccessWrapper>()
                .AddSingleton<IBackendClientFactory, BackendClientFactory>()
                .AddSingleton<IApiHttpClient, PooledApiHttpClient>()
                .AddSingleton<IUserSettingsReloader, UserSettingsReloader>()
                .AddSingleton<IUserSettingsService, UserSettingsService>()
                .AddSingleton<ILoginService, LoginService>()
                .AddSingleton<IFirmInfoService, FirmInfoService>()
                .AddSingleton<IAppStateProvider>(provider => provider.GetRequiredService<IAppStateController>())
                .AddSingleton<IAppStateController, AppStateController>()
                .AddSingleton<IFeedbackService, FeedbackService>()
                .AddSingleton<ReportAutomation>()
                .AddSingleton<NetworkAvailabilityTracker>()
                .AddSingleton<IServerReachabilityReporter, ServerReachabilityPublisher>()
                .AddSingleton<INetworkStatusNotifier, NetworkStatusNotifier>()
                .AddSingleton<IAnyCableClient>(AnyCableClientFactory.Create)
                .AddSingleton<ISessionPauseService, SessionPauseService>()
                .AddSingleton<ISessionPausePolicy, SessionPausePolicy>()
                .AddSingleton<IAuthTokenRevocationQueue, AuthTokenRevocationQueue>()
                .AddSingleton<IAuthTokenRevocationStorage>(provider => new AuthTokenRevocationStorage(
                    Path.Combine(
                        provider.GetRequiredService<IApplicationSetup>().ApplicationFolder,
                        "LanneTecTokenRevocations.udata")))
                .AddSingleton<ISessionManagementService, SessionManagementService>()
                .AddSingleton<IBootSessionService, BootSessionService>()
                .AddSingleton<ILogonSessionIdProvider>(_ => LogonSessionIdProviderFactory.Create())
                .AddSingleton<AppStateOrchestrator>()
                .AddScoped<LoginScope>()
                .AddSingleton<IUserInfo>(x => x.GetRequiredService<IAuthorizationState>())
                .AddSingleton<IAuthorizationState, AuthorizationState>()
                .AddSingleton<IApplicationModuleManager, ApplicationModuleManager>()
                .AddSingleton<IGracefulShutdown>(provider => provider.GetRequiredService<ApplicationShutdownCoordinator>())
                .AddSingleton<IShutdownProgress>(provider => provider.GetRequiredService<ApplicationShutdownCoordinator>())
                .AddSingleton<ApplicationShutdownCoordinator>()
                .AddSingleton<IStartedServices>(provider => provider.GetRequiredService<ApplicationStartup>())
                .AddSingleton<IApplicationInitializer>(provider => provider.GetRequiredService<ApplicationStartup>())
                .AddSingleton<ApplicationStartup>()
                .AddSingleton<IAnalyticsService>(provider => AnalyticsServiceFactory.Create(
                    IxraRia.Configuration.ApplicationInfo.StaticAppInfo.AppVersion.ToString(),
                    IxraRia.Configuration.ApplicationInfo.StaticAppInfo.OsType,
                    provider.GetRequiredService<IConnectionInfo>().UserAgent,
                    DeploymentConfig.Vendor,
                    managedInstall: DeploymentConfig.IsManaged))
                .AddSingleton<IAutostartService>(_ => AutostartServiceFactory.Create())
                .AddSingleton<ISystemDiagnosticsCollector, SystemDiagnosticsCollector>()

                .AddSingleton<IEventLogsCollector>(sp =>
                    new EventLogsCollector(
                        sp.GetRequiredService<IEventLogsProvider>(),
                        new EventLogsCollectorConfig
                        {
                            LookBack = TimeSpan.FromDays(7),
                            MaxEvents = 5000
                        }))
                .AddSingleton<IEventLogsProvider, EventLogsProvider>()

                .AddSingleton<IInstallationInfoCollector, InstallationInfoCollector>()
                .AddSingleton<IUninstallRegistryReader, UninstallRegistryReader>()
                .AddSingleton<IProgramDataCollector, ProgramDataCollector>()
                .AddSingleton<ILogsCollector, LogsCollector>()

                .AddTransient<ICountryStorage>(_ => CountryStorageFactory.Create());
    }
}
