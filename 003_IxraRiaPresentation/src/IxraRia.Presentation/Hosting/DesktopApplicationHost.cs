using System.Diagnostics;
using IxraRia.Analytics;
using IxraRia.Application;
using IxraRia.Common.Diagnostics;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Tools;
using IxraRia.Configuration;
using IxraRia.Configuration.Deployment;
using IxraRia.Configuration.Diagnostics;
using IxraRia.Configuration.Instance;
using IxraRia.Configuration.Testing;
using IxraRia.Configuration.Utils;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.ReactiveUI;
using Avalonia.Win32;

#pragma warning disable S2696, S1118


namespace IxraRia.Presentation.Hosting;

public static class DesktopApplicationHost
{
    private static ILogger? _logger;
    private static ApplicationTestingOptions _testingOptions = default!;

    /// <summary>
    /// Initializes early services (configuration, logging) so failures before UI wiring are captured and surfaced clearly.
    /// </summary>
    /// <param name="args">Command line arguments supplied by the host.</param>
    /// <returns>The root logger instance, or null when the command line options are invalid.</returns>
    public static ILogger? Initialize(string[] args)
    {
        ApplicationInstanceOptions instanceOptions;
        ApplicationDiagnosticsOptions diagnosticsOptions;
        try
        {
            // Dissect and set-up instance information
            instanceOptions = ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(args);

            // Read options to control diagnostic logging
            diagnosticsOptions = ConfigurationCommandLineUtils.ParseOptions<ApplicationDiagnosticsOptions>(args);
            _testingOptions = ConfigurationCommandLineUtils.ParseOptions<ApplicationTestingOptions>(args);
        }
        catch (Exception ex) when (ex is ApplicationInstanceOptionsException or ConfigurationOptionsException)
        {
            Console.Error.WriteLine(ex.Message);
            return null;
        }

        ApplicationInstanceContext.Initialize(instanceOptions);

        // Tracing is opt-in via the EnableTracing instance option, or the '.enable-tracing' marker file
        // left in the application folder.
        bool enableTracing = instanceOptions.EnableTracing
                          || File.Exists(Path.Combine(ApplicationContext.AppData.AppFolder, ".enable-tracing"));

        bool enableDiagnosticLogging = diagnosticsOptions.EnableDiagnosticsLogging.GetValueOrDefault();

        var logFolder = ApplicationContext.AppData.LogFolder;
        LogManager.Configure(logFolder,
            new LogOptions
            {
                EnableSentryLogging = true,
                EnableDiagnosticLogging = enableDiagnosticLogging,
                EnableRetentionPolicy = true,
                EnableTracing = enableTracing,
                ExceptionFilter = new SentryExceptionFilter(
                [
                    typeof(MultipleFirmsException),
                    typeof(TwoFaRequiredException),
                ]),
                Vendor = DeploymentConfig.Vendor,
                ManagedInstall = DeploymentConfig.IsManaged,
                RemoteConfigCachePath = ApplicationInfo.IxraRiaData.RemoteConfigCachePath,
            });

        _logger = LogManager.GetLogger();

        LogStartupBanner(args, instanceOptions);

        return _logger;
    }

    public static bool Run(
        string[] args,
        IStartupFailureHandler? failureHandler,
        IRenderingEnvironmentProbe renderingEnvironmentProbe,
        params IDependencyConfig[] platformConfigs)
    {
        var argsString = args.Any() ? args.JoinNewline() : "No args";

        try
        {
            AddStartupSystemInfo(_logger!);
            AddInstanceInfo(_logger!);

            _logger!.Info("=======================================================");
            _logger!.Info("                 INITIALIZING AVALONIA                 ");
            _logger!.Info("=======================================================");
            var normalStartupInfo = AppHealthChecker.NotifyAppIsRunning();
            _logger!.Info(normalStartupInfo);

            // Start Avalonia
            BuildAvaloniaApp(args, renderingEnvironmentProbe, platformConfigs)
                .StartWithClassicDesktopLifetime(args);
            _logger!.Info("=======================================================");
            _logger!.Info("                  APPLICATION EXITED                   ");
            _logger!.Info("=======================================================");

            var normalShutdowSentence = AppHealthChecker.NotifyAppShutdownNormally();
            _logger!.Info(normalShutdowSentence);

            return true;
        }
        catch (Exception ex)
        {
            // Give the failure handler a chance to present a user-facing failure dialog before the
            // exit code is decided. A true return means the failure was handled, so finalize analytics,
            // release logging and exit with code 0. A false return keeps the startup-failure result.
            if (failureHandler is not null && failureHandler.TryHandle(ex, args))
            {
                try
                {
                    ApplicationAnalytics.Service?.FinalizeAsync().GetAwaiter().GetResult();
                    LogManager.Release();
                }
                catch
                {
                    // Best-effort only -- never mask the failure UI with a cleanup fault.
                }

                Environment.Exit(AppExitCodes.Success);
            }

            _logger!.Fatal(ex, "Unexpected Fatal Error Occurred", argsString);
            ApplicationAnalytics.Service?.LogFatalException(ex, isTerminating: true);
            ApplicationAnalytics.Service?.FinalizeAsync().GetAwaiter().GetResult();

            Console.Error.WriteLine($"Application failed: {ex.GetType().Name}.");
            Console.Error.WriteLine(ex);
            return false;
        }
    }

    /// <summary>
    ///     Avalonia configuration, don't remove; also used by the Previewer
    /// </summary>
    public static AppBuilder BuildDesignTimeApp()
    {
        return ConfigureApp(() => new App());
    }

    // Production host: App with the dependency-injection composition and the resolved rendering options.
    private static AppBuilder BuildAvaloniaApp(
        string[] args,
        IRenderingEnvironmentProbe renderingEnvironmentProbe,
        IDependencyConfig[] platformConfigs)
    {
        // Build the dependency-injection composition, including the platform configs, and hand it to App.
        var composition = new AppComposition(args, platformConfigs);

        // Resolve the rendering options from the environment probe and the testing options.
        var rendering = Win32RenderingOptionsFactory.SetUp(renderingEnvironmentProbe, _testingOptions);

        return ConfigureApp(() => new App(composition))
            .With(rendering.Win32Options)
            .AfterSetup(_ => ReportRenderingMode(rendering));
    }

    private static void ReportRenderingMode(RenderingSetup rendering)
    {
        // The actual rendering mode can only be observed after setup; fall back to the requested one.
        RenderingMode renderingMode = AvaloniaRenderingModeDetector.Detect() ?? rendering.RequestedMode;

        _logger!.Info("Rendering mode set up", renderingMode, rendering.RequestedMode);
        SentryConfigurationExtension.SetRenderingInfo(renderingMode.ToTagValue(), rendering.Environment?.IsRemoteSession);
    }

    // One shared chain: Configure, platform detection, the Inter font, the trace log, ReactiveUI.
    // Defined once so the production host and the design-time previewer cannot drift apart.
    private static AppBuilder ConfigureApp(Func<App> appFactory)
    {
        return AppBuilder.Configure(appFactory)
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI()
            .With(new MacOSPlatformOptions
            {
                // Ensures that app is shown in the dock :
                ShowInDock = true
            });
    }

    private static void LogStartupBanner(string[] args, ApplicationInstanceOptions instanceOptions)
    {
        var argsString = args.Any() ? args.JoinNewline() : "No args";

        // Banner of the start - version and configuration of the application
        _logger!.Info("=======================================================");
        _logger!.Info("             STARTING LANNETEC APPLICATION              ");
        _logger!.Info("=======================================================");
        var appVersion = ApplicationInfo.StaticAppInfo.AppVersion;
        _logger!.Info("-------------------------------------------------------");
        _logger!.Info($"  Application Version    : {appVersion}");
        _logger!.Info("-------------------------------------------------------");
        _logger!.Info("-------------------------------------------------------");
        _logger!.Info("  Startup Arguments       :");
        _logger!.Info("  " + argsString);
        _logger!.Info($"  {instanceOptions}");
        _logger!.Info("-------------------------------------------------------");
        var readNormalStartupInfo = AppHealthChecker.CheckLastShutdownWasNormal();
        _logger!.Info("-------------------------------------------------------");
        _logger!.Info("  Last Shutdown Status    :");
        _logger!.Info("  " + readNormalStartupInfo);
        _logger!.Info("-------------------------------------------------------");
        _logger!.Info("-------------------------------------------------------");
        _logger!.Info("  TDAPP Folder : " + ApplicationContext.AppData.AppFolder);
        _logger!.Info("-------------------------------------------------------");
    }

    private static void AddStartupSystemInfo(ILogger logger)
    {
        var systemInfo = GetSystemInfo();
        logger.Info("\n" + systemInfo);
    }

    private static void AddInstanceInfo(ILogger logger)
    {
        var currentProcess = Process.GetCurrentProcess();
        var pid = currentProcess.Id;
        var processName = currentProcess.ProcessName;

        bool? isElevated;
        try
        {
            isElevated = ProcessElevationHelper.TryGetCurrentProcessElevation();
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to determine process elevation");
            isElevated = null;
        }
        var elevatedDisplay = isElevated switch
        {
            true => "Yes",
            false => "No",
            null => "Unknown",
        };

        logger.Info("-------------------------------------------------------");
        logger.Info($"  Process Id              : {pid}");
        logger.Info($"  Process Name            : {processName}");
        logger.Info($"  Current Directory       : '{Environment.CurrentDirectory}'");
        logger.Info($"  Running elevated        : {elevatedDisplay}");
        logger.Info("-------------------------------------------------------");
    }

    private static string GetSystemInfo()
    {
        try
        {
            return SystemInfo.GetSystemInfo();
        }
        catch (Exception ex)
        {
            return "Error retrieving system information: " + ex.Message;
        }
    }
}
