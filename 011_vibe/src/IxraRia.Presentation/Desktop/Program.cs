/*
 * Desktop entry point. Main runs MainCore and catches only exceptions that AppIntegrityChecker
 * classifies as assembly-load failures; it reports those as AssemblyLoad and exits with
 * IntegrityCheckFailed. MainCore initializes the host and logging, stores the logger, runs the
 * integrity check, and then starts the host with Windows-specific failure handling, a DXGI
 * rendering probe and platform dependency configs. Each way out maps to its own exit code: options
 * error, integrity failure, integrity check unavailable, or fatal start failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Avalonia;
using IxraRia.Common.Logging;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Tools;
using IxraRia.Drive.Win.Application;
using IxraRia.Integrity;
using IxraRia.Presentation.Core.Win;
using IxraRia.Presentation.Desktop.Mac;
using IxraRia.Presentation.Hosting;
using IxraRia.Presentation.Helpers;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Desktop;

internal static class Program
{
    // Set by MainCore once logging is initialized.
    private static ILogger? _logger;

    /// <summary>
    /// Not called by Main; it hands back the host's design-time app builder.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return DesktopApplicationHost.BuildDesignTimeApp();
    }

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            MainCore(args);
        }
        catch (Exception ex) when (AppIntegrityChecker.IsAssemblyLoadFailure(ex))
        {
            // Options are parsed again from the raw args, because the failure may come before
            // MainCore has parsed anything. Exceptions that are not assembly-load failures
            // propagate out of Main.
            AppIntegrityCheckUI.ReportIntegrityFailureIfEnabled(
                AppIntegrityFailure.Create(AppIntegrityFailureReason.AssemblyLoad, ex),
                AppIntegrityOptions.FromCommandLineArgs(args));
            Console.Error.WriteLine("Application load failed: " + ex.GetType().Name + ".");
            Console.Error.WriteLine(ex);
            Environment.Exit(AppExitCodes.IntegrityCheckFailed);
        }
    }

    /// <summary>
    ///     Startup sequence run by <see cref="Main"/>; assembly-load failures escaping it are reported there.
    /// </summary>
    private static void MainCore(string[] args)
    {
        // A null logger means initialization rejected the arguments, so startup stops with
        // OptionsError.
        ILogger? logger = DesktopApplicationHost.Initialize(args);
        if (logger is null)
        {
            Environment.Exit(AppExitCodes.OptionsError);
            return;
        }

        // This must be set before VerifyIntegrityOrExit, which uses _logger without a null check.
        _logger = logger;

        // Integrity check runs before the display-environment probe, which can soft-fall-back
        // (exit code 1) and would otherwise mask a tampered install.
        VerifyIntegrityOrExit(args);

        IDependencyConfig[] dependencyConfigs =
        [
            new WindowsPresentationDependencyConfig(),
            new WinDriveDependencyConfig()
        ];

        bool appStarted = DesktopApplicationHost.Run(args,
            failureHandler: new WindowsStartupFailureHandler(),
            renderingEnvironmentProbe: new DxgiRenderingEnvironmentProbe(),
            platformConfigs: dependencyConfigs);

        // Run returns false when the application did not start.
        if (!appStarted)
            Environment.Exit(AppExitCodes.FatalError);
    }

    private static void VerifyIntegrityOrExit(string[] commandLineArgs)
    {
        AppIntegrityOptions options = AppIntegrityOptions.FromCommandLineArgs(commandLineArgs);
        // The skip flag bypasses verification entirely and leaves only a warning in the log.
        if (options.SkipIntegrityCheck)
        {
            _logger.Warn("Integrity Check: skipped (/SkipIntegrityCheck was provided).");
            return;
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            // Verification targets this executable's assembly, and the option decides whether
            // hashes are compared.
            AppIntegrityResult result = AppIntegrityChecker.Verify(typeof(Program).Assembly, options.EnableIntegrityHashCheck);
            if (result.Failure is not null)
            {
                string message = $"Application integrity check failed ({result.Manifest.Entries.Count} entries): {result.Failure}";
                _logger.Fatal($"{message}. Elapsed: {stopwatch.ElapsedMilliseconds} ms.");
                Console.Error.WriteLine(message);
                AppIntegrityCheckUI.ReportIntegrityFailureIfEnabled(result.Failure, options);
                Environment.Exit(AppExitCodes.IntegrityCheckFailed);
                return;
            }

            // On a pass the manifest is asserted non-null for the entry count.
            _logger.Info($"Application integrity check completed ({result.Manifest!.Entries.Count} entries, " +
                         $"hash check: {(options.EnableIntegrityHashCheck ? "on" : "off")}). " +
                         $"Elapsed: {stopwatch.ElapsedMilliseconds} ms.");
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the check itself land here and exit with
            // IntegrityCheckUnavailable. This keeps "could not check" apart from a reported
            // mismatch, which exits with IntegrityCheckFailed.
            string message = $"Application integrity check failed by unexpected reason: {ex.GetType().Name} - {ex.Message}.";
            _logger.Fatal(ex, $"{message}. Elapsed: {stopwatch.ElapsedMilliseconds} ms.");
            AppIntegrityCheckUI.ReportIntegrityFailureIfEnabled(AppIntegrityFailure.Create(AppIntegrityFailureReason.Unknown, ex), options);
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(ex);
            Environment.Exit(AppExitCodes.IntegrityCheckUnavailable);
        }
        finally
        {
            stopwatch.Stop();
        }
    }
}
