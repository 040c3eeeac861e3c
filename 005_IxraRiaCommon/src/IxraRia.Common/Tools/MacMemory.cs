using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace IxraRia.Common.Tools;

/// <summary>
/// Reads physical-memory statistics on macOS via <c>/usr/sbin/sysctl</c> and
/// <c>/usr/bin/vm_stat</c>.
/// </summary>
public static class MacMemory
{
    private const string VmStatPath = "/usr/bin/vm_stat";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);
    private static readonly Regex PageSizeRegex = new(
        @"page size of (\d+) bytes",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads the total physical memory of the host in bytes via <c>sysctl -n hw.memsize</c>.
    /// Returns <c>null</c> when the process cannot be started or the value is not parseable.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static long? TotalPhysicalBytes()
    {
        string? output = MacSysctl.Read("hw.memsize");
        return long.TryParse(output, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long bytes)
            ? bytes
            : null;
    }

    /// <summary>
    /// Reads currently-reclaimable physical memory in bytes by parsing
    /// <c>vm_stat</c>. Returns <c>null</c> if the process cannot be started,
    /// does not exit successfully within <see cref="Timeout"/>, or the output
    /// lacks the expected page-size header.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static long? AvailablePhysicalBytes()
    {
        string? output = RunVmStat();
        return output is null ? null : ParseAvailableBytes(output);
    }

    /// <summary>
    /// Parses <c>vm_stat</c> output into "reclaimable" bytes
    /// (free + inactive + speculative + purgeable).
    /// </summary>
    public static long? ParseAvailableBytes(string vmStatOutput)
    {
        if (string.IsNullOrWhiteSpace(vmStatOutput))
        {
            return null;
        }

        Match sizeMatch = PageSizeRegex.Match(vmStatOutput);
        // The page size is read from the header rather than assumed. A missing or non-positive
        // size rejects the output.
        if (!sizeMatch.Success || !long.TryParse(sizeMatch.Groups[1].Value, out long pageSize) || pageSize <= 0)
        {
            return null;
        }

        Dictionary<string, long> counts = ParsePageCounts(vmStatOutput);
        // Free and inactive pages are required. Speculative and purgeable pages count as zero when
        // absent.
        if (!counts.TryGetValue("Pages free", out long free) || !counts.TryGetValue("Pages inactive", out long inactive))
        {
            return null;
        }

        long pages = free + inactive
            + (counts.TryGetValue("Pages speculative", out long speculative) ? speculative : 0)
            + (counts.TryGetValue("Pages purgeable", out long purgeable) ? purgeable : 0);

        // For example, 1000 free plus 500 inactive pages at 16384 bytes per page give 24,576,000
        // bytes.
        return pages * pageSize;
    }

    private static Dictionary<string, long> ParsePageCounts(string vmStatOutput)
    {
        Dictionary<string, long> counts = new(StringComparer.Ordinal);
        // Trim removes a trailing '\r'. Values end in a period, which TrimEnd drops. Lines without
        // a numeric value, including the header, are skipped, and a repeated label keeps its last
        // value.
        foreach (string line in vmStatOutput.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            string label = line[..colon].Trim();
            string valueText = line[(colon + 1)..].Trim().TrimEnd('.');
            if (long.TryParse(valueText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long value))
            {
                counts[label] = value;
            }
        }

        return counts;
    }

    private static string? RunVmStat()
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(VmStatPath)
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

            // Output is read to the end before waiting, so the child never blocks on a full pipe.
            // The timeout only starts once output closes.
            string stdout = process.StandardOutput.ReadToEnd();

            // The 2-second Timeout is passed as 2000 milliseconds.
            if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
            {
                TryKill(process);
                return null;
            }

            return process.ExitCode == 0 ? stdout : null;
        }
        catch (Exception)
        {
            // Any start or read failure yields null instead of throwing.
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
