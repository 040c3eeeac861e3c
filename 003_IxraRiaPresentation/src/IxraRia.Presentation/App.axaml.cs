using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using IxraRia.Application.Events;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Presentation.Hosting;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.Views;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Presentation;

/// <summary>
/// The Avalonia application: the theme, the app's styles and resources (App.axaml), and the composition the host hands in.
/// Once the framework is up it builds the services, keeps this the only instance, opens the main window and starts the
/// application; a quit request runs the shutdown stages within their budget and ends the lifetime.
/// </summary>
public partial class App : Avalonia.Application
{
    /// <summary>
    /// How long the shutdown stages may take before the application exits with whatever was saved.
    /// </summary>
    private static readonly TimeSpan ShutdownBudget = TimeSpan.FromSeconds(30);

    private readonly AppComposition _composition;
    private readonly CancellationTokenSource _runCancellation = new();
    private ILogger _logger;
    private IAppInstanceGuard? _instanceGuard;
    private IApplicationLifetimeHost? _lifetimeHost;
    private int _shutdownStarted;

    /// <summary>
    /// The design-time form (the previewer): no arguments, no platform configurations.
    /// </summary>
    public App()
        : this(AppComposition.Empty)
    {
    }

    public App(AppComposition composition)
    {
        _composition = composition;
    }

    /// <summary>
    /// The area of the main window that dialogs and notifications are laid over.
    /// </summary>
    public static Control? CurrentContentArea { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && !Design.IsDesignMode)
        {
            Start(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _logger = LogManager.GetLogger();

        // The options from the command line are services too (the testing options).
        DependencyBuilder.Build(
            [new ConfigurationDependencyConfig([.. _composition.Args]), .. _composition.PlatformConfigs],
            _composition.Overrides);

        _instanceGuard = ServiceContainer.Get<IAppInstanceGuard>();
        if (!_instanceGuard.TryAcquireInstanceOrNotifyExisting())
        {
            // The running instance was asked to show its window; this one ends as soon as its lifetime runs.
            _logger.Info("LanneTec already runs; its window is shown instead.");
            Dispatcher.UIThread.Post(() => desktop.Shutdown(AppExitCodes.Success));
            return;
        }

        _ = _instanceGuard.RunActivationLoopAsync(
            _runCancellation.Token,
            () => ServiceContainer.Get<IApplicationWindowController>().Show());

        var viewModel = ServiceContainer.Get<ApplicationViewModel>();
        var mainWindow = new ApplicationWindow { DataContext = viewModel };

        _lifetimeHost = ServiceContainer.Get<IApplicationLifetimeHost>();
        _lifetimeHost.Exited += OnLifetimeExited;
        _lifetimeHost.Start(viewModel, mainWindow);

        ServiceContainer.Get<IEventBus>().Subscribe<QuitAppEvent>(OnQuitApp);
        ServiceContainer.Get<IPrintingClientService>().PrintedDocumentReceived += OnPrintedDocumentReceived;

        var initializer = ServiceContainer.Get<IApplicationInitializer>();
        _ = Task.Run(() => initializer.Start(_runCancellation.Token)).ContinueWith(
            start => _logger.Error(start.Exception!, "The application failed to start."),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// A print job's document goes to the upload page, where the user picks its account and folder.
    /// </summary>
    private void OnPrintedDocumentReceived(object? sender, PrintedDocument document)
    {
        ServiceContainer.Get<IApplicationWindowController>().Show();
        ServiceContainer.Get<INavigationService>().GoToUploads(document);
    }

    private void OnQuitApp(QuitAppEvent quitAppEvent)
    {
        if (Interlocked.Exchange(ref _shutdownStarted, 1) == 1)
        {
            return;
        }

        // The stages run off the UI thread, so the shutting-down page shows their progress meanwhile.
        _ = Task.Run(() =>
        {
            BudgetedShutdown.Run(ServiceContainer.Get<IGracefulShutdown>(), ShutdownBudget, _logger);
            Dispatcher.UIThread.Post(() => _lifetimeHost?.Shutdown());
        });
    }

    private void OnLifetimeExited(object? sender, EventArgs e)
    {
        // The window was closed without a quit request: the shutdown stages still run before the process ends.
        if (Interlocked.Exchange(ref _shutdownStarted, 1) == 0)
        {
            BudgetedShutdown.Run(ServiceContainer.Get<IGracefulShutdown>(), ShutdownBudget, _logger);
        }

        _runCancellation.Cancel();
        _lifetimeHost?.Dispose();
        _instanceGuard?.Dispose();
    }
}
