/*
 * Entry point of the headless print monitor. It sets up logging, keeps a single instance and
 * optionally registers per-user autostart. It then watches the print output folder and starts the
 * client application on print job events. A hidden window's message loop keeps the process alive
 * until the window is closed or the session ends, after which the using blocks dispose the app and
 * the monitor. Exit codes are 10 for a second instance, 1 for an exception in the main block and 0
 * otherwise.
 */
using System;
using System.IO;
using IxraRia.Common.Logging;
using IxraRia.Common.Tools;
using IxraRia.Configuration;
using IxraRia.Configuration.Deployment;
using IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    public static class Program
    {
        private const string WndClassName = "BravaRelWindowClass";
        private const string WindowName = "BravaRelWindow";
        private const string InstanceMutexBaseName = "BravaRelInstanceMutex";

        private static ILogger _logger;

        public static int Main(string[] args)
        {
            // The log folder is created up front; CreateDirectory also creates any missing parent
            // folders.
            var logFolderPath = Path.Combine(ApplicationInfo.IxraRiaData.AppDataDir, "logs", "print-monitor");
            if (!Directory.Exists(logFolderPath))
            {
                Directory.CreateDirectory(logFolderPath);
            }

            var options = new LogOptions(
                isStartupLog: false,
                isBackgroundProcess: false,
                enableFileLogging: false,
                enableConsoleLogging: false,
                sentryExceptionFilter: null)
            {
                EnableSentryLogging = true,
                EnableRetentionPolicy = true,
                Vendor = DeploymentConfig.Vendor,
                ManagedInstall = DeploymentConfig.IsManaged,
                RemoteConfigCachePath = ApplicationInfo.IxraRiaData.RemoteConfigCachePath
            };

            // Logging is configured before the mutex check, so the duplicate-instance message can
            // be logged.
            LogManager.Configure(logFolderPath, options);
            _logger = LogManager.GetLogger();

            // The mutex stays held until Main returns, which covers the whole message loop.
            using var instanceMutex = new SingleInstanceMutex(InstanceMutexBaseName);
            if (!instanceMutex.TryAcquire())
            {
                _logger.Info("Another BravaRel instance is already running in this session; exiting.");
                return 10;
            }

            _logger.Info("=======================================================");
            _logger.Info("    STARTING LANNETEC PRINT MONITOR APPLICATION         ");
            _logger.Info("=======================================================");

            var commandLineOptions = PrintMonitorCommandLine.Parse(args);
            if (commandLineOptions.RegisterAutoRun)
            {
                // Runs outside the try below; EnsureRegistered logs its own failures instead of
                // throwing.
                new PrintMonitorAutostart(new WindowsAutostartRegistry())
                    .EnsureRegistered(Environment.ProcessPath);
            }

            try
            {
                _logger.Debug($"Application instance path: '{ApplicationInfo.StaticAppInfo.AppExecutablePath}'.");
                _logger.Debug($"Application data print output path: '{ApplicationInfo.IxraRiaData.AppDataPrintOutputDir}'.");

                // Arguments given after -- on this command line are forwarded to the client
                // application on each launch.
                var appLauncher = new AppLauncher(
                    ApplicationInfo.StaticAppInfo.AppExecutablePath,
                    commandLineOptions.AppArguments,
                    new SessionProcessProbe(),
                    new AppProcessStarter());

                // Disposal runs in reverse order: PrintMonitorApp stops listening and detaches its
                // handlers before the monitor itself is disposed.
                using (var printJobMonitor = new PrintJobMonitor(ApplicationInfo.IxraRiaData.AppDataPrintOutputDir))
                using (new PrintMonitorApp(printJobMonitor, appLauncher))
                {
                    // Blocks this thread until the message loop ends.
                    Win32Application.Run(WndClassName, WindowName);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exiting PrintMonitor due to exception");
                return 1;
            }

            return 0;
        }
    }
}
