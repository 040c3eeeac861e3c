using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;
using IxraRia.Common.Tools;

namespace IxraRia.Application.Feedback.SystemDiagnostics;

public static class CpuInfoHelper
{
    /// <summary>
    /// Lazy runs GetBaseClockMhz at most once. An exception it throws is cached and rethrown on
    /// every read, which GetCpuInfo catches.
    /// </summary>
    private static readonly Lazy<int?> BaseClockMhzCached = new(GetBaseClockMhz);

    /// <summary>
    /// Nominal ("rated") CPU clock as the OS reports it. It is a fixed per-model
    /// value, not a measurement, so it is cached for the process lifetime.
    /// Null ⇒ the OS reports no rating and the line is simply left out.
    /// </summary>
    public static int? BaseClockMhz => BaseClockMhzCached.Value;

    private static int? GetBaseClockMhz()
    {
        if (OperatingSystem.IsWindows())
        {
            return GetClockMhzFromRegistry();
        }

        if (OperatingSystem.IsMacOS())
        {
            return GetClockMhzFromSysctl();
        }

        return null;
    }

    // Best-effort: hw.cpufrequency may be missing or zero, in which case no
    // value is reported.
    [SupportedOSPlatform("macos")]
    private static int? GetClockMhzFromSysctl()
    {
        var raw = MacSysctl.Read("hw.cpufrequency");
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hz) || hz <= 0)
        {
            return null;
        }

        // Integer division, e.g. 2,400,000,000 Hz gives 2400 MHz. Anything under 1 MHz becomes 0
        // and is reported as null.
        var mhz = hz / 1_000_000;
        return mhz > 0 ? (int)mhz : null;
    }

    [SupportedOSPlatform("windows")]
    private static int? GetClockMhzFromRegistry()
    {
        try
        {
            // Opens the native registry view whatever the bitness of the process.
            var viewFlag = Environment.Is64BitOperatingSystem
                ? RegistryView.Registry64
                : RegistryView.Registry32;

            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, viewFlag);
            // Only the first processor's key is read.
            using var key = localMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key is null)
            {
                return null;
            }

            var value = key.GetValue("~MHz");

            // ~MHz is expected to be a DWORD but may also hold a numeric string
            // or another type; anything that cannot be converted is reported as
            // unavailable rather than a number.
            if (value is int dword && dword > 0)
            {
                return dword;
            }

            if (value is string s && int.TryParse(s, out var parsed) && parsed > 0)
            {
                return parsed;
            }

            try
            {
                // Convert.ToInt32(null) yields 0, so a missing value ends as null too. Values out
                // of int range throw and are caught below.
                var converted = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                return converted > 0 ? converted : null;
            }
            catch
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
    }
}
