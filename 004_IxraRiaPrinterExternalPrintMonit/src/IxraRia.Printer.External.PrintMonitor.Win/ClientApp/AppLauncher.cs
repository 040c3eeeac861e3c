/*
 * Starts the client application when no process with its name is running in the current session.
 * EnsureAppRunningAsync first asks the process probe. It then claims a launch flag under a lock,
 * so only one launch runs at a time. Next it checks that the executable exists, starts it with the
 * configured arguments and waits a settle delay before it clears the flag. A missing file or a
 * failed start is reported to the caller as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IxraRia.Common.Logging;
using IxraRia.Configuration;

namespace IxraRia.Printer.External.PrintMonitor.Win.ClientApp
{
    public sealed class AppLauncher : IAppLauncher
    {
        /// <summary>
        /// Default settle wait of three seconds. The launch flag stays set for this whole wait, so
        /// callers arriving within those three seconds return without starting a second copy.
        /// </summary>
        private static readonly TimeSpan DefaultLaunchSettleDelay = TimeSpan.FromSeconds(3);

        private readonly string _appPath;
        private readonly IReadOnlyList<string> _appArguments;
        private readonly ISessionProcessProbe _processProbe;
        private readonly IAppProcessStarter _processStarter;
        private readonly TimeSpan _launchSettleDelay;
        private readonly ILogger _logger = LogManager.GetLogger();
        private readonly object _launchLock = new object();

        /// <summary>
        /// Set from the moment a caller claims the launch until its finally block runs, which
        /// includes the settle delay. It is only read or written while holding _launchLock.
        /// </summary>
        private bool _launchInProgress;

        public AppLauncher(
            string appPath,
            IReadOnlyList<string> appArguments,
            ISessionProcessProbe processProbe,
            IAppProcessStarter processStarter)
            : this(appPath, appArguments, processProbe, processStarter, DefaultLaunchSettleDelay)
        {
        }

        public AppLauncher(
            string appPath,
            IReadOnlyList<string> appArguments,
            ISessionProcessProbe processProbe,
            IAppProcessStarter processStarter,
            TimeSpan launchSettleDelay)
        {
            _appPath = appPath;
            _appArguments = appArguments;
            _processProbe = processProbe;
            _processStarter = processStarter;
            _launchSettleDelay = launchSettleDelay;
        }

        public bool IsApplicationRunning()
        {
            try
            {
                // Probe errors are logged and treated as not running, so EnsureAppRunningAsync
                // goes on to attempt a launch.
                return _processProbe.IsRunningInCurrentSession(ApplicationInfo.StaticAppInfo.AppProcessName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to detect application is running.");
                return false;
            }
        }

        public async Task EnsureAppRunningAsync()
        {
            if (IsApplicationRunning())
            {
                _logger.Info($"Application '{_appPath}' is already running.");
                return;
            }

            lock (_launchLock)
            {
                // A concurrent caller returns at once and does not wait for the launch in progress
                // to finish.
                if (_launchInProgress)
                {
                    return;
                }

                _launchInProgress = true;
            }

            try
            {
                if (!File.Exists(_appPath))
                {
                    throw new InvalidOperationException($"Failed to launch application from path '{_appPath}': File not found.");
                }

                _logger.Info($"Launching application from path '{_appPath}' with {_appArguments.Count} argument(s): {string.Join(" ", _appArguments)}");

                if (!_processStarter.Start(_appPath, _appArguments))
                {
                    throw new InvalidOperationException($"Failed to launch application from path '{_appPath}'.");
                }

                await Task.Delay(_launchSettleDelay);

                _logger.Info($"Application '{_appPath}' launched.");
            }
            finally
            {
                // Cleared on every exit path, including the two throws above, so a failed launch
                // doesn't block later attempts.
                lock (_launchLock)
                {
                    _launchInProgress = false;
                }
            }
        }
    }
}
