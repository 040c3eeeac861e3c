/*
 * Connects print job events to the client launcher, so every started or completed job makes sure
 * the client application is running. Monitoring begins in the constructor and ends in Dispose.
 */
using System;
using System.Threading.Tasks;
using IxraRia.Common.Logging;
using IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    internal sealed class PrintMonitorApp : IDisposable
    {
        private readonly IPrintJobMonitor _printJobMonitor;
        private readonly IAppLauncher _launcher;
        private readonly ILogger _logger = LogManager.GetLogger();

        public PrintMonitorApp(IPrintJobMonitor printJobMonitor, IAppLauncher launcher)
        {
            _printJobMonitor = printJobMonitor;
            _launcher = launcher;

            StartMonitoring();
        }

        public void Dispose()
        {
            StopMonitoring();
        }

        private void StartMonitoring()
        {
            // Handlers are attached before StartListen so no event raised during the attach is
            // missed.
            _printJobMonitor.PrintJobStarted += OnPrintJobStarted;
            _printJobMonitor.PrintJobCompleted += OnPrintJobCompleted;
            _printJobMonitor.StartListen();
        }

        private void StopMonitoring()
        {
            // Listening stops before the handlers are removed, so no event reaches a half-detached
            // instance.
            _printJobMonitor.StopListen();
            _printJobMonitor.PrintJobStarted -= OnPrintJobStarted;
            _printJobMonitor.PrintJobCompleted -= OnPrintJobCompleted;
        }

        private void OnPrintJobStarted(object sender, PrintJobEventArgs eventArgs)
        {
            _logger.Info($"Print job started '{eventArgs.JobFilePath}'.");

            StartLaunchApplicationAsync();
        }

        private void OnPrintJobCompleted(object sender, PrintJobEventArgs eventArgs)
        {
            _logger.Info($"Print job completed '{eventArgs.JobFilePath}'.");

            StartLaunchApplicationAsync();
        }

        private void StartLaunchApplicationAsync()
        {
            // Runs on the thread pool so the event thread isn't held through the launch and its
            // settle delay. The task is not awaited; the continuation logs any exception, such as
            // a missing executable or a failed start.
            Task.Run(async () => { await _launcher.EnsureAppRunningAsync(); })
                .ContinueWith(x =>
                {
                    if (x.IsFaulted)
                    {
                        _logger.Error(x.Exception, "Failed to ensure that application is running.");
                    }
                });
        }
    }
}
