/*
 * Watches a print output folder for new JSON marker files. It raises PrintJobStarted for names
 * ending in .started.json and PrintJobCompleted for names ending in .completed.json. StartListen
 * attaches a FileSystemWatcher. When the folder is missing or the watcher reports an error, a
 * timer retries the attach at a fixed interval until it succeeds. On a re-attach after events were
 * already seen, files created since the last event are replayed, so markers written while the
 * watcher was detached still raise events. Events can arrive on watcher or timer threads.
 */
using System;
using System.IO;
using System.Timers;
using IxraRia.Common.Logging;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    public sealed class PrintJobMonitor : IPrintJobMonitor, IDisposable
    {
        /// <summary>
        /// Retry interval for the folder check; with the default 15 seconds, a missing folder is
        /// checked four times a minute.
        /// </summary>
        private static readonly TimeSpan DefaultMonitorFolderPathExistDelay = TimeSpan.FromSeconds(15);

        private readonly string _monitorFolderPath;
        private readonly FileSystemWatcher _monitorFolderPathWatcher = new FileSystemWatcher();
        /// <summary>
        /// Used as a one-shot retry: the Elapsed handler stops it first and restarts it only when
        /// another attempt is needed.
        /// </summary>
        private readonly System.Timers.Timer _monitorFolderPathExistTimer;
        private readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Time of the last watcher event or successful attach. It is null before the first attach
        /// and again after StopListen, and while null the replay scan is skipped.
        /// </summary>
        private DateTimeOffset? _lastEventReceived;

        public event EventHandler<PrintJobEventArgs> PrintJobStarted;

        public event EventHandler<PrintJobEventArgs> PrintJobCompleted;

        public bool IsWatching => _monitorFolderPathWatcher.EnableRaisingEvents;

        public PrintJobMonitor(string monitorFolderPath)
            : this(monitorFolderPath, DefaultMonitorFolderPathExistDelay)
        {
        }

        public PrintJobMonitor(string monitorFolderPath, TimeSpan monitorFolderPathExistCheckInterval)
        {
            _monitorFolderPath = monitorFolderPath;
            _monitorFolderPathExistTimer = new System.Timers.Timer();
            _monitorFolderPathExistTimer.Interval = monitorFolderPathExistCheckInterval.TotalMilliseconds;
            _monitorFolderPathExistTimer.Elapsed += HandleMonitorFolderPathExistTimerElapsedEvent;
        }

        public void Dispose()
        {
            StopListen();

            _monitorFolderPathExistTimer.Enabled = false;
            _monitorFolderPathExistTimer.Elapsed -= HandleMonitorFolderPathExistTimerElapsedEvent;
            _monitorFolderPathExistTimer.Dispose();
            _monitorFolderPathWatcher.Dispose();
        }

        public void StartListen()
        {
            StartListenWatcherEvents();
        }

        public void StopListen()
        {
            _monitorFolderPathExistTimer.Stop();
            StopListenWatcherEvents();
            // Clearing the timestamp makes the next StartListen start fresh, without replaying
            // files already in the folder.
            _lastEventReceived = null;
        }

        private void HandleMonitorFolderPathWatcherCreatedEvent(object sender, FileSystemEventArgs eventArgs)
        {
            _logger.Debug($"File system watcher created event received: '{eventArgs.FullPath}'.");

            // The watcher filter already limits events to *.json; the suffix picks the event, and
            // any other .json file only updates the timestamp.
            var fileName = Path.GetFileName(eventArgs.FullPath);
            if (fileName.EndsWith(".started.json"))
            {
                PrintJobStarted?.Invoke(this, new PrintJobEventArgs(eventArgs.FullPath));
            }
            if (fileName.EndsWith(".completed.json"))
            {
                PrintJobCompleted?.Invoke(this, new PrintJobEventArgs(eventArgs.FullPath));
            }

            // Taken after the handlers run; it marks where the replay window begins after a later
            // re-attach.
            _lastEventReceived = DateTimeOffset.UtcNow;
        }

        private void HandleMonitorFolderPathWatcherErrorEvent(object sender, ErrorEventArgs eventArgs)
        {
            _logger.Debug($"File system watcher error event received:\n{eventArgs.GetException()}");

            // Detaching also removes both handlers, so the re-attach on the next timer tick adds
            // them back without doubling them.
            StopListenWatcherEvents();

            if (!Directory.Exists(_monitorFolderPath))
            {
                _logger.Debug($"Target path '{_monitorFolderPath}' does not exist. Waiting until it's created...");
            }

            // The retry is scheduled whether or not the folder exists; if it does exist, the next
            // tick simply re-attaches.
            _monitorFolderPathExistTimer.Start();
        }

        private void HandleMonitorFolderPathExistTimerElapsedEvent(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps the auto-resetting timer from firing again while this attempt
            // is running.
            _monitorFolderPathExistTimer.Stop();

            try
            {
                StartListenWatcherEvents();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to start listen for watcher events.");
                // Any exception from the attach schedules one more retry after another interval.
                _monitorFolderPathExistTimer.Start();
            }
        }

        private void StartListenWatcherEvents()
        {
            // A missing folder schedules a retry and leaves the watcher disabled.
            if (!Directory.Exists(_monitorFolderPath))
            {
                _logger.Trace($"Target path '{_monitorFolderPath}' does not exist. Waiting until it's created...");

                _monitorFolderPathExistTimer.Start();

                return;
            }

            _logger.Info($"Setting up filesystem watcher for '{_monitorFolderPath}'.");

            _monitorFolderPathWatcher.Path = _monitorFolderPath;
            _monitorFolderPathWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime;
            _monitorFolderPathWatcher.Filter = "*.json";
            // Handlers are added on every attach, and StopListenWatcherEvents removes them before
            // the next one.
            _monitorFolderPathWatcher.Created += HandleMonitorFolderPathWatcherCreatedEvent;
            _monitorFolderPathWatcher.Error += HandleMonitorFolderPathWatcherErrorEvent;

            // Replay runs only on a re-attach. For example, with the last event at time T, a file
            // created at T plus 5 seconds while the watcher was detached is raised now, while one
            // created before T is skipped.
            if (_lastEventReceived.HasValue)
            {
                var files = Directory.GetFiles(_monitorFolderPath);
                foreach (var file in files)
                {
                    var createdTimeUtc = File.GetCreationTimeUtc(file);
                    // A file created exactly at the last-event time is still raised.
                    if (createdTimeUtc < _lastEventReceived.Value)
                    {
                        continue;
                    }
                    
                    var fileName = Path.GetFileName(file);
                    if (fileName.EndsWith(".started.json"))
                    {
                        PrintJobStarted?.Invoke(this, new PrintJobEventArgs(file));
                    }
                    if (fileName.EndsWith(".completed.json"))
                    {
                        PrintJobCompleted?.Invoke(this, new PrintJobEventArgs(file));
                    }
                }
            }

            // The timestamp is set before raising is enabled, so the next replay window starts at
            // this attach.
            _lastEventReceived = DateTimeOffset.UtcNow;
            _monitorFolderPathWatcher.EnableRaisingEvents = true;
        }

        private void StopListenWatcherEvents()
        {
            // Raising is switched off before the handlers are removed.
            _monitorFolderPathWatcher.EnableRaisingEvents = false;
            _monitorFolderPathWatcher.Created -= HandleMonitorFolderPathWatcherCreatedEvent;
            _monitorFolderPathWatcher.Error -= HandleMonitorFolderPathWatcherErrorEvent;

            _logger.Info($"Released file system watcher for '{_monitorFolderPath}'.");
        }
    }
}
