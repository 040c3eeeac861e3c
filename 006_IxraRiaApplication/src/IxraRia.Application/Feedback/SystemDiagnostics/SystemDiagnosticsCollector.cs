/*
 * Builds a snapshot of the machine, the OS and the current process for feedback reports. The async
 * entry point hands the blocking work to the thread pool. BuildDiagnostics then reads memory, CPU
 * and process data in that order, checking cancellation between steps but not within them. Memory
 * figures come from MacMemory on macOS and from the hardware.info library elsewhere. Failed reads
 * are mostly turned into an Error text, nulls or zeros rather than thrown. Process sampling alone
 * blocks about 100 ms per collection.
 */
using System.Diagnostics;
using Hardware.Info;
using Microsoft.Win32;
using IxraRia.Common.Logging;
using ILogger = IxraRia.Common.Logging.ILogger;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using IxraRia.Common.Tools;

namespace IxraRia.Application.Feedback.SystemDiagnostics;

public sealed class SystemDiagnosticsCollector : ISystemDiagnosticsCollector
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public Task<CollectDiagnosticsResult> CollectDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled throws here, synchronously, before any work is
        // scheduled.
        cancellationToken.ThrowIfCancellationRequested();

        // Task.Run keeps the blocking reads, including the 100 ms sleep, off the caller's thread.
        // The token also cancels the task if it has not started yet.
        return Task.Run(() => CollectDiagnostics(cancellationToken), cancellationToken);
    }

    private CollectDiagnosticsResult CollectDiagnostics(CancellationToken cancellationToken)
    {
        _logger.Debug("Collecting diagnostics");

        var stopwatch = Stopwatch.StartNew();

        // The stopwatch covers only the build itself, not the time the task waited to start.
        var info = BuildDiagnostics(cancellationToken);

        stopwatch.Stop();

        return new CollectDiagnosticsResult
        {
            Info = info,
            Duration = stopwatch.Elapsed
        };
    }

    private SystemDiagnosticsInfo BuildDiagnostics(CancellationToken cancellationToken)
    {
        // GetCurrentProcessInfo has no try/catch of its own, so anything it throws reaches the
        // caller. The memory and CPU steps catch their own errors.
        var memoryInfo = GetMemoryInfo();
        cancellationToken.ThrowIfCancellationRequested();

        var cpuInfo = GetCpuInfo();
        cancellationToken.ThrowIfCancellationRequested();

        var processInfo = GetCurrentProcessInfo();
        cancellationToken.ThrowIfCancellationRequested();

        return new SystemDiagnosticsInfo
        {
            Timestamp = DateTime.UtcNow,
            MachineName = Environment.MachineName,
            OsVersion = Environment.OSVersion.ToString(),
            OsDescription = RuntimeInformation.OSDescription,
            Is64BitOs = Environment.Is64BitOperatingSystem,
            ProcessorCount = Environment.ProcessorCount,
            SystemUptime = GetSystemUptime(),
            Memory = memoryInfo,
            Cpu = cpuInfo,
            CurrentProcess = processInfo
        };
    }

    /// <summary>
    /// Divides by 1024 three times. For example, 17,179,869,184 bytes gives 16.0.
    /// </summary>
    private double ToGb(ulong bytes) =>
        Math.Round(bytes / 1024.0 / 1024 / 1024, 2);

    /// <summary>
    /// For example, 157,286,400 bytes gives 150.0.
    /// </summary>
    private double ToMb(long bytes) =>
        Math.Round(bytes / 1024.0 / 1024, 2);

    private MemoryInfo GetMemoryInfo()
    {
        return OperatingSystem.IsMacOS()
            ? GetMacMemoryInfo()
            : GetHardwareMemoryInfo();
    }

    private MemoryInfo GetHardwareMemoryInfo()
    {
        var result = new MemoryInfo();

        try
        {
            var hardwareInfo = new HardwareInfo();
            hardwareInfo.RefreshMemoryStatus();
            var memory = hardwareInfo.MemoryStatus;

            result.TotalPhysicalMemoryGb = ToGb(memory.TotalPhysical);
            result.AvailableMemoryGb = ToGb(memory.AvailablePhysical);
            result.UsedMemoryGb = ToGb(memory.TotalPhysical - memory.AvailablePhysical);
            // Example: 16 GB total and 4 GB available give 12 GB used and 75.0. A zero total
            // yields 0 instead of a division by zero.
            result.MemoryUsagePercentage = memory.TotalPhysical > 0
                ? Math.Round((memory.TotalPhysical - memory.AvailablePhysical) * 100.0 / memory.TotalPhysical, 1)
                : 0;
            result.TotalVirtualMemoryGb = ToGb(memory.TotalVirtual);
            result.AvailableVirtualMemoryGb = ToGb(memory.AvailableVirtual);
        }
        catch (Exception ex)
        {
            // Fields assigned before the failure keep their values alongside the Error text.
            result.Error = ex.Message;
            _logger.Error(ex, "Error getting memory info");
        }

        return result;
    }

    // macOS: the memory figures come from MacMemory rather than hardware.info.
    [SupportedOSPlatform("macos")]
    private MemoryInfo GetMacMemoryInfo()
    {
        var result = new MemoryInfo();

        try
        {
            // Distinguish "could not read" from "read 0 bytes": a machine can
            // never have zero physical RAM, so an absent/failed read would
            // otherwise fabricate a 0 GB figure indistinguishable from a real
            // measurement.
            var totalBytes = MacMemory.TotalPhysicalBytes();
            if (totalBytes is null or <= 0)
            {
                result.Error = "macOS physical memory size (hw.memsize) was unreadable.";
                return result;
            }

            // The cast to ulong is taken only after the value is known to be positive.
            result.TotalPhysicalMemoryGb = ToGb((ulong)totalBytes.Value);

            var availableBytes = MacMemory.AvailablePhysicalBytes();
            if (availableBytes is { } avail and >= 0)
            {
                // Clamp to total: the two values are read separately, so the
                // available figure can momentarily exceed the total (which would
                // also make usage negative).
                var clampedAvail = Math.Min(avail, totalBytes.Value);
                var usedBytes = totalBytes.Value - clampedAvail;
                result.AvailableMemoryGb = ToGb((ulong)clampedAvail);
                result.UsedMemoryGb = ToGb((ulong)usedBytes);
                // Example: 8 GB total and 2 GB available give 6 GB used and 75.0.
                result.MemoryUsagePercentage = Math.Round(usedBytes * 100.0 / totalBytes.Value, 1);
            }
            // Otherwise leave the available/used figures absent - reporting 0
            // free would read as memory exhaustion, the opposite of the truth.
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            _logger.Error(ex, "Error getting macOS memory info");
        }

        return result;
    }

    private CpuInfo GetCpuInfo()
    {
        // Both counts take Environment.ProcessorCount, so they always hold the same number.
        var cpuInfo = new CpuInfo
        {
            NumberOfCores = Environment.ProcessorCount,
            NumberOfLogicalProcessors = Environment.ProcessorCount,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString()
        };

        try
        {
            // GetCpuName catches its own errors, so this Error is set only if something escapes
            // it.
            cpuInfo.Name = GetCpuName();
        }
        catch (Exception ex)
        {
            cpuInfo.Error = ex.Message;
            _logger.Error(ex, "Error getting CPU name");
        }

        // Read the rated clock independently of the CPU name, so a failure there
        // does not blank it.
        try
        {
            // The value is read once per process and cached in CpuInfoHelper, so later reports
            // reuse it.
            cpuInfo.ClockSpeedMhz = CpuInfoHelper.BaseClockMhz;
        }
        catch (Exception ex)
        {
            _logger.Debug("Could not get base CPU clock: " + ex.Message);
        }

        return cpuInfo;
    }

    private ProcessInfo GetCurrentProcessInfo()
    {
        // The Process object is disposed when the method returns, after the CPU sample below has
        // used it.
        using var process = Process.GetCurrentProcess();

        // PrivateMemorySize64 / PeakWorkingSet64 / HandleCount are reported on
        // Windows only; elsewhere they are left null rather than fabricating zeros.
        var win = OperatingSystem.IsWindows();

        var info = new ProcessInfo
        {
            ProcessId = process.Id,
            ProcessName = process.ProcessName,
            WorkingSetMemoryMb = ToMb(process.WorkingSet64),
            PrivateMemoryMb = win ? ToMb(process.PrivateMemorySize64) : null,
            VirtualMemoryMb = ToMb(process.VirtualMemorySize64),
            PeakWorkingSetMemoryMb = win ? ToMb(process.PeakWorkingSet64) : null,
            ThreadCount = process.Threads.Count,
            HandleCount = win ? process.HandleCount : null,
            StartTime = process.StartTime,
            TotalProcessorTime = process.TotalProcessorTime,
            UserProcessorTime = process.UserProcessorTime,
            CpuUsagePercent = CalculateCpuUsagePercentSafe(process)
        };

        return info;
    }

    /// <summary>
    /// Measures CPU use over a 100 ms window as used CPU time divided by (logical processors ×
    /// elapsed wall time). Example: 4 processors, 100 ms elapsed and 200 ms of CPU give 200 / 400 =
    /// 0.5, reported as 50.0. It returns 0 on a failure or a non-positive elapsed time.
    /// </summary>
    private double CalculateCpuUsagePercentSafe(Process process)
    {
        try
        {
            var startTime = DateTime.UtcNow;
            var startCpuUsage = process.TotalProcessorTime;

            // Blocks the calling thread, which is why collection runs through Task.Run.
            Thread.Sleep(100);

            var endTime = DateTime.UtcNow;
            var endCpuUsage = process.TotalProcessorTime;

            var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
            var totalMsPassed = (endTime - startTime).TotalMilliseconds;

            if (totalMsPassed <= 0)
            {
                return 0d;
            }

            var cpuUsageTotal = cpuUsedMs / (Environment.ProcessorCount * totalMsPassed);
            return Math.Round(cpuUsageTotal * 100d, 2);
        }
        catch (Exception ex)
        {
            _logger.Debug("Could not calculate process CPU usage: " + ex.Message);
            return 0d;
        }
    }

    private TimeSpan GetSystemUptime()
    {
        try
        {
            // Any failure here reports zero uptime.
            return TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Tries the OS-specific source first, then falls back to the PROCESSOR_IDENTIFIER environment
    /// variable and finally to "Unknown".
    /// </summary>
    internal static string GetCpuName()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                // The registry value is trimmed. Only a missing key or value falls back to the
                // environment variable; an empty string is returned as is.
                var name = key?.GetValue("ProcessorNameString")?.ToString()?.Trim();
                if (name is null)
                {
                    name = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown";
                }

                return name;
            }

            if (OperatingSystem.IsMacOS())
            {
                // On macOS the name comes from sysctl's machdep.cpu.brand_string, and a null read
                // gives "Unknown".
                return MacSysctl.Read("machdep.cpu.brand_string") ?? "Unknown";
            }

            return "Unknown";
        }
        catch
        {
            // Any exception falls back to the environment variable, even off Windows.
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown";
        }
    }
}
