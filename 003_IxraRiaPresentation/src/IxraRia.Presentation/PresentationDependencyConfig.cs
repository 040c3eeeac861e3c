/*
 * Declares the presentation layer's service registrations as a standalone ServiceCollection that
 * DependencyBuilder.Build adds to the shared container after the application config and before the
 * uploads, drive and RPC configs. Window, dispatcher, navigation and notification services are
 * singletons shared for the container's life. Per-session helpers such as upload preparation,
 * session pause state, update checks and recent accounts are scoped. Each view model is transient,
 * so every resolution gets a fresh instance. A few registrations use factory lambdas so they can
 * pull optional testing options or other services when they are resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Configuration.Testing;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.Hosting;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.ViewModels.MultiFileUpload;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using IxraRia.Presentation.Windows.Configuration;
using IxraRia.Presentation.ViewModels.TwoFa;
using IxraRia.Uploads.Application.Interfaces;
using IDispatcher = IxraRia.Presentation.Interfaces.IDispatcher;

namespace IxraRia.Presentation;

/// <summary>
/// The registration responsibility for every shared presentation view model, shell and navigation service.
/// </summary>
/// <example>DependencyBuilder.Build(platformConfigs);</example>
internal class PresentationDependencyConfig : IDependencyConfig
{
    /// <summary>
    /// Factory lambdas run only when their service is resolved, so the file picker can depend on
    /// IMainWindowResolver even though that resolver is registered further down the chain.
    /// ApplicationTestingOptions is fetched with GetService, which yields null when no testing
    /// options are registered, so the file picker factory and the activation policy get null in
    /// that case. IMainWindowResolver and IUserInfo use GetRequiredService and throw if absent. The
    /// snooze data store is built around a file path read from a static member of
    /// UpdateNotificationsHandler rather than from the container.
    /// </summary>
    public IServiceCollection Dependencies { get; } = new ServiceCollection()
        .AddSingleton<IDispatcher, AvaloniaDispatcher>()
        .AddSingleton<IAppInstanceGuard>(_ => AppActivationService.ForCurrentInstance(LogManager.GetLogger()))
        .AddSingleton<IApplicationLifetimeHost, DesktopApplicationLifetimeHost>()
        .AddSingleton<IFilePickerService>(sp => FilePickerServiceFactory.Create(
            sp.GetService<ApplicationTestingOptions>(),
            sp.GetRequiredService<IMainWindowResolver>()))
        .AddSingleton<IWindowActivationPolicy>(sp =>
            new WindowActivationPolicy(sp.GetService<ApplicationTestingOptions>()))
        .AddSingleton<IMainWindowResolver, MainAppWindowResolver>()
        .AddSingleton<INavigationService, PresentationNavigationService>()
        .AddScoped<IUploadPreparationController, UploadPreparationController>()
        .AddSingleton<IApplicationWindowController, ApplicationWindowController>()
        .AddSingleton<IAppNotificationService, AppNotificationService>()
        .AddSingleton<IClientNotificationResultPresenter, ClientNotificationResultPresenter>()
        .AddSingleton<IUpdateNotificationSnoozeDataStore>(_ =>
            new FileUpdateNotificationSnoozeDataStore(UpdateNotificationsHandler.UpdateNotificationSnoozeDataFilePath))
        .AddSingleton<IUpdateNotificationSnoozePolicy, UpdateNotificationSnoozePolicy>()
        .AddSingleton<IShellNavigator, ShellUrlHelper>()
        .AddSingleton<IUpdateNotificationsHandler, UpdateNotificationsHandler>()
        .AddScoped<IDriveExplorerService, DriveExplorerService>()
        .AddScoped<IMacExtensionEnablementGuide, MacExtensionEnablementGuide>()
        .AddSingleton<IApplicationWindowSizePolicy, ApplicationWindowSizePolicy>()
        .AddSingleton<IUpdateAttempt, UpdateAttempt>()
        .AddTransient<ApplicationViewModel>()
        .AddTransient<StartUpViewModel>()
        .AddTransient<ShuttingDownViewModel>()
        .AddTransient<UpdateViewModel>()
        .AddTransient<LoginViewModel>()
        .AddTransient<SelectFirmViewModel>()
        .AddTransient<TwoFactorViewModel>()
        .AddScoped<ISessionPauseState, SessionPauseState>()
        .AddTransient<MainViewModel>()
        .AddTransient<UpdateBannerViewModel>()
        .AddTransient<UploadsHistoryViewModel>()
        .AddTransient<SyncStatusViewModel>()
        .AddTransient<HomePageViewModel>()
        .AddScoped<ISessionUpdateCheck, SessionUpdateCheck>()
        .AddTransient<SettingsViewModel>()
        .AddScoped<IUploadViewModelFactory, UploadViewModelFactory>()
        .AddSingleton<IUploadConfirmationDialogService, UploadConfirmationDialogService>()
        .AddSingleton<IFilePreviewService, FilePreviewService>()
        .AddScoped<IRecentAccountsStore>(sp => RecentAccountsStoreFactory.Create(sp.GetRequiredService<IUserInfo>()))
        .AddTransient<MultiFileUploadPageViewModel>()
        .AddTransient<EditPageViewModel>()
        .AddTransient<ReportProblemViewModel>();
}
