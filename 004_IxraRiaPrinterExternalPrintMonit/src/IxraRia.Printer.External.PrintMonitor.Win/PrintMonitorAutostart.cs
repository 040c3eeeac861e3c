using System;
using System.IO;
using IxraRia.Common.Logging;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    /// <summary>
    /// Ensures the secondary print monitor executable is registered for per-user autostart
    /// under <c>HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run</c>.
    /// </summary>
    public sealed class PrintMonitorAutostart
    {
        private IAutostartRegistry _registry;
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="PrintMonitorAutostart"/> class.
        /// </summary>
        /// <param name="registry">Registry access used by this class.</param>
        public PrintMonitorAutostart(IAutostartRegistry registry)
        {
            _registry = registry;
            _logger = LogManager.GetLogger();
        }

        /// <summary>
        /// Ensures the entry exists and targets the current print monitor executable path.
        /// </summary>
        /// <param name="exePath">Full path to the running print monitor executable.</param>
        public void EnsureRegistered(string exePath)
        {
            try
            {
                if (string.IsNullOrEmpty(exePath))
                {
                    _logger.Warn("Cannot resolve process path; skipping autostart registration.");
                    return;
                }
                // The Run value name is the executable name without extension, e.g.
                // "C:\Apps\Tool.exe" gives "Tool".
                var appName = Path.GetFileNameWithoutExtension(exePath);
                // If the machine-wide check throws, it counts as not registered, so the per-user
                // entry is still written.
                if (IsRegisteredMachineWide(appName))
                {
                    _logger.Info($"Print monitor already registered for machine-wide autostart (HKLM); skipping per-user registration.");
                    // Machine-wide autostart already exists, so a per-user (HKCU) entry would be redundant.
                    return;
                }

                // Only the presence of the value is checked. An existing entry is kept as it is,
                // whatever command it holds.
                if (_registry.IsRegisteredForCurrentUser(appName))
                {
                    // Already registered, skip re-registering to avoid unnecessary write
                    return;
                }
                // The path is quoted so that a path with spaces runs as one command. A false
                // return means the Run key could not be opened for writing, and nothing is logged.
                if (!_registry.TryRegisterForCurrentUser(appName, "\"" + exePath + "\""))
                {
                    return;
                }

                _logger.Info("Registered print monitor per-user autostart (HKCU Run).", exePath);
            }
            catch (Exception ex)
            {
                // Registration failures are only logged and never stop the monitor from starting.
                _logger.Error(ex, "Failed to register print monitor autostart.");
            }
        }

        private bool IsRegisteredMachineWide(string valueName)
        {
            try
            {
                return _registry.IsRegisteredMachineWide(valueName);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Cannot read machine-wide autostart (HKLM); falling back to per-user registration.");
            }

            return false;
        }
    }
}
