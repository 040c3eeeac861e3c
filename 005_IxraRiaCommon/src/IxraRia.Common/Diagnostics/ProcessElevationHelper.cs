using System.Runtime.Versioning;
using System.Security.Principal;

namespace IxraRia.Common.Diagnostics
{
    public static class ProcessElevationHelper
    {
        /// <summary>
        /// Returns whether the current process runs with elevated privileges, or <c>null</c>
        /// when elevation detection is not supported on this platform.
        /// </summary>
        public static bool? TryGetCurrentProcessElevation()
        {
            if (OperatingSystem.IsWindows())
            {
                return IsRunningElevatedOnWindows();
            }

            if (OperatingSystem.IsMacOS())
            {
                // True when the process runs as root.
                return Environment.IsPrivilegedProcess;
            }

            // Platforms other than Windows and macOS report unknown rather than not elevated.
            return null;
        }

        [SupportedOSPlatform("windows")]
        private static bool IsRunningElevatedOnWindows()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
