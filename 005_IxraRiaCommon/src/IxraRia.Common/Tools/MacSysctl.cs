using System.Diagnostics;
using System.Runtime.Versioning;

namespace IxraRia.Common.Tools;

/// <summary>
/// Reads sysctl values on macOS via <c>/usr/sbin/sysctl</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacSysctl
{
    private const string SysctlPath = "/usr/sbin/sysctl";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Reads an arbitrary Mach sysctl by name, returning the trimmed value or
    /// <c>null</c> when the process fails or the sysctl is missing.
    /// </summary>
    public static string? Read(string name)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(SysctlPath, ["-n", name])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process is null)
            {
                return null;
            }

            // Trimming drops the trailing newline, and empty output is then treated as a missing
            // sysctl.
            string stdout = process.StandardOutput.ReadToEnd().Trim();

            // Read to end first so a full pipe cannot stall the child; on timeout the process tree
            // is killed and null returned.
            if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
            {
                TryKill(process);
                return null;
            }

            return process.ExitCode == 0 && stdout.Length > 0 ? stdout : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
            // best-effort cleanup
        }
    }
}
