/*
 * Checks and writes autostart values under the Windows Run key. It reads both the machine hive and
 * the current-user hive but writes only to the current user.
 */
using Microsoft.Win32;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    /// <summary>
    /// Reads and writes per-user Windows autostart entries under
    /// <c>HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run</c>.
    /// </summary>
    public sealed class WindowsAutostartRegistry : IAutostartRegistry
    {
        /// <summary>
        /// The same relative path is used under both HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <inheritdoc cref="IAutostartRegistry.IsRegisteredMachineWide"/>
        public bool IsRegisteredMachineWide(string valueName)
        {
            using var key = Registry.LocalMachine.OpenSubKey(RunKeyPath);
            // A missing Run key and a missing value both read as not registered; a value with any
            // content counts as registered.
            return key?.GetValue(valueName) != null;
        }

        /// <inheritdoc cref="IAutostartRegistry.IsRegisteredForCurrentUser"/>
        public bool IsRegisteredForCurrentUser(string valueName)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(valueName) != null;
        }

        /// <inheritdoc cref="IAutostartRegistry.TryRegisterForCurrentUser"/>
        public bool TryRegisterForCurrentUser(string valueName, string command)
        {
            // OpenSubKey does not create the key, so a missing Run key makes this return false
            // instead of creating it.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null)
            {
                return false;
            }

            // Overwrites any existing value with this name, storing the command as a string.
            key.SetValue(valueName, command);
            return true;
        }
    }
}
