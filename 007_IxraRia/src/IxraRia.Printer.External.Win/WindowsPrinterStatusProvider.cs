/*
 * Builds a PrinterStatus for the LanneTec pipeline by checking five components on a thread-pool
 * thread. QueryPipelineState seeds every component as Normal. It then checks the port monitor's
 * registry entry and DLL in the system directory, scans local queues for legacy LanneTec names,
 * and opens the LanneTec queue to read its level-2 info, which feeds the printer, port and driver
 * checks. Problems become Misconfigured or Warning entries. An exception inside the main try is
 * logged, and whatever entries exist by then are reported. Keys in the result are the enum member
 * names.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using IxraRia.Common.Logging;
using IxraRia.Printer.External.Shared;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Printer.External.Win.Interops;

namespace IxraRia.Printer.External.Win;

/// <summary>
/// Checks the health of the LanneTec print pipeline on Windows and turns it into a <see cref="PrinterStatus"/>.
/// </summary>
/// <remarks>
/// Every component is checked independently, so a single failure is distinguished from the rest of the pipeline
/// being healthy. Misconfigurations are reported as data rather than thrown.
/// </remarks>
public sealed class WindowsPrinterStatusProvider : IPrinterStatusProvider
{
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Each port monitor has a subkey under this HKLM path, and its Driver value names the monitor
    /// DLL that CheckPortMonitor compares.
    /// </summary>
    private const string MonitorsRegistryKeyPath = @"SYSTEM\CurrentControlSet\Control\Print\Monitors";
    /// <summary>
    /// Parent of the per-environment keys that GetDriverVersion scans for the LanneTec driver under
    /// Drivers\Version-3.
    /// </summary>
    private const string DriverEnvironmentsKeyPath = @"SYSTEM\CurrentControlSet\Control\Print\Environments";

    /// <summary>
    /// Printer status bits that mean a printer cannot accept a job right now: error, offline and not available.
    /// <see href="https://learn.microsoft.com/en-us/windows/win32/printdocs/printer-info-2"/>
    /// </summary>
    private const uint UnusablePrinterStatusMask = 0x1082; // ERROR | OFFLINE | NOT_AVAILABLE

    /// <summary>
    /// Exceptions raised inside QueryPipelineState's try block are logged there, so they do not
    /// fault the returned task.
    /// </summary>
    public Task<PrinterStatus> QueryPrinterStatusAsync()
    {
        // The registry and the spooler are synchronous APIs.
        return Task.Run(QueryPipelineState);
    }

    #region Pipeline check

    /// <summary>
    /// The port monitor and legacy checks run first because they need no printer handle. The
    /// printer, port and driver results all come from one PrinterInfo2, so failing to open or read
    /// the queue gives all three the same entry.
    /// </summary>
    private PrinterStatus QueryPipelineState()
    {
        // Seeding with Normal guarantees all five keys are present. Components not yet checked
        // when an exception occurs therefore read as Normal.
        var components = new Dictionary<PrinterPipelineComponent, PrinterComponentInfo>
        {
            [PrinterPipelineComponent.Printer] = PrinterComponentInfo.Normal,
            [PrinterPipelineComponent.Port] = PrinterComponentInfo.Normal,
            [PrinterPipelineComponent.Driver] = PrinterComponentInfo.Normal,
            [PrinterPipelineComponent.PortMonitor] = PrinterComponentInfo.Normal,
            [PrinterPipelineComponent.LegacyPrinter] = PrinterComponentInfo.Normal
        };

        // Zero means "not opened", so the finally block closes only a handle that OpenPrinter
        // returned.
        var printerHandle = IntPtr.Zero;
        try
        {
            components[PrinterPipelineComponent.PortMonitor] = CheckPortMonitor();
            components[PrinterPipelineComponent.LegacyPrinter] = CheckLegacyPrinter();

            // A failed open is read as the queue being absent. The three queue-derived components
            // share one Misconfigured entry and the status is returned at once; the finally block
            // still runs.
            if (!WinSpool.OpenPrinter(LanneTecPrinterComponents.PrinterName, out printerHandle, IntPtr.Zero))
            {
                var absent = PrinterComponentInfo.Misconfigured("The LanneTec printer is not installed.");
                components[PrinterPipelineComponent.Printer] = absent;
                components[PrinterPipelineComponent.Port] = absent;
                components[PrinterPipelineComponent.Driver] = absent;
                return ToPrinterStatus(components);
            }

            // If the level-2 info cannot be read, the three components get a "could not be read"
            // entry instead of keeping their Normal seed.
            if (TryGetPrinterInfo(printerHandle, out var printerInfo))
            {
                components[PrinterPipelineComponent.Printer] = CheckPrinter(printerInfo);
                components[PrinterPipelineComponent.Port] = CheckPort(printerInfo);
                components[PrinterPipelineComponent.Driver] = CheckDriver(printerInfo);
            }
            else
            {
                var unknown = PrinterComponentInfo.Misconfigured("The LanneTec printer details could not be read.");
                components[PrinterPipelineComponent.Printer] = unknown;
                components[PrinterPipelineComponent.Port] = unknown;
                components[PrinterPipelineComponent.Driver] = unknown;
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed. For example, if CheckPortMonitor throws while reading
            // the registry, every component is still at its seed and all five report Normal.
            _logger.Error(ex, "Failed to query the LanneTec printer status");
        }
        finally
        {
            // Closing in finally releases the spooler handle on the early return and on exceptions
            // alike.
            if (printerHandle != IntPtr.Zero)
            {
                WinSpool.ClosePrinter(printerHandle);
            }
        }

        return ToPrinterStatus(components);
    }

    /// <summary>
    /// Reads the printer's <see cref="WinSpool.PrinterInfo2"/> struct. <c>GetPrinter</c> writes pointers into a
    /// buffer of variable-length strings after the struct, so the managed struct alone would dangle.
    /// </summary>
    private static bool TryGetPrinterInfo(IntPtr printerHandle, out WinSpool.PrinterInfo2 info)
    {
        // Setting default first keeps the out value defined on every false return.
        info = default;

        // Size negotiation: GetPrinter fails with ERROR_INSUFFICIENT_BUFFER and sets cbNeeded.
        if (WinSpool.GetPrinter(printerHandle, 2, IntPtr.Zero, 0, out var requiredSize))
        {
            // The first call passes no buffer, so success here is not part of the expected
            // negotiation and is treated as failure.
            return false;
        }

        // Any error other than insufficient buffer, or a non-positive size, means the size could
        // not be negotiated.
        if (Marshal.GetLastWin32Error() != WinSpool.ERROR_INSUFFICIENT_BUFFER || requiredSize <= 0)
        {
            return false;
        }

        // The buffer is freed in finally on every path after allocation, including when the second
        // call fails.
        var buffer = Marshal.AllocHGlobal(requiredSize);
        try
        {
            if (!WinSpool.GetPrinter(printerHandle, 2, buffer, requiredSize, out _))
            {
                return false;
            }

            // The struct is read from the start of the buffer; the strings it points to lie after
            // it in the same allocation.
            info = Marshal.PtrToStructure<WinSpool.PrinterInfo2>(buffer);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    #endregion

    #region Component checks

    /// <summary>
    /// Returns the first non-blank DriverVersion found under any environment's Version-3 key for
    /// the LanneTec driver. It returns null when the Environments key is missing or no environment
    /// has a version. If several do, enumeration order decides which one wins.
    /// </summary>
    private static string? GetDriverVersion()
    {
        using var key = Registry.LocalMachine.OpenSubKey(DriverEnvironmentsKeyPath);
        if (key is null)
        {
            return null;
        }

        foreach (var environment in key.GetSubKeyNames())
        {
            // driverKey is null when this environment lacks the driver; the null-conditional then
            // skips it.
            using var driverKey = key.OpenSubKey(@$"{environment}\Drivers\Version-3\{LanneTecPrinterComponents.DriverName}");
            if (driverKey?.GetValue("DriverVersion") is string driverVersion && !string.IsNullOrWhiteSpace(driverVersion))
            {
                return driverVersion;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the file is absent. FileVersion itself may also be null, and Normal treats
    /// that the same as no version.
    /// </summary>
    private static string? GetFileVersion(string path) => File.Exists(path)
        ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion
        : null;

    private static PrinterComponentInfo Normal(string? version) => string.IsNullOrWhiteSpace(version)
        ? PrinterComponentInfo.Normal
        : PrinterComponentInfo.Normal with
        {
            Description = $"Version {version}"
        };

    /// <summary>
    /// Status is tested before locality, so an offline queue reports the offline message. For
    /// example, Status 0x80 (offline) AND 0x1082 is 0x80, which is non-zero and so Misconfigured.
    /// Status 0x1 (paused) falls outside the mask and passes.
    /// </summary>
    private static PrinterComponentInfo CheckPrinter(WinSpool.PrinterInfo2 info)
    {
        if ((info.Status & UnusablePrinterStatusMask) != 0)
        {
            return PrinterComponentInfo.Misconfigured("The printer is offline or in an error state.");
        }

        // A queue without the local attribute is flagged even when its status is clean.
        if ((info.Attributes & WinSpool.PRINTER_ATTRIBUTE_LOCAL) == 0)
        {
            return PrinterComponentInfo.Misconfigured("The printer is not a local printer.");
        }

        return PrinterComponentInfo.Normal;
    }

    /// <summary>
    /// The port name must match exactly, ignoring case. A null PortName fails the match and shows
    /// as empty inside the quotes of the message.
    /// </summary>
    private static PrinterComponentInfo CheckPort(WinSpool.PrinterInfo2 info) => string.Equals(
        info.PortName,
        LanneTecPrinterComponents.PortName,
        StringComparison.OrdinalIgnoreCase)
        ? PrinterComponentInfo.Normal
        : PrinterComponentInfo.Misconfigured(
            $"Unexpected printer port '{info.PortName}'. Expected '{LanneTecPrinterComponents.PortName}'.");

    private static PrinterComponentInfo CheckDriver(WinSpool.PrinterInfo2 info)
    {
        if (!string.Equals(info.DriverName, LanneTecPrinterComponents.DriverName, StringComparison.OrdinalIgnoreCase))
        {
            return PrinterComponentInfo.Misconfigured(
                $"Unexpected printer driver '{info.DriverName}'. Expected '{LanneTecPrinterComponents.DriverName}'.");
        }

        // The version lookup runs only after the name matches. A missing registry version still
        // yields Normal, just without a description.
        return Normal(GetDriverVersion());
    }

    /// <summary>
    /// Enumerates local printers via level 2. Only the fixed leading fields of each entry are read, which is safe
    /// even though the trailing strings are variable-length.
    /// </summary>
    private static IReadOnlyList<WinSpool.PrinterInfo2> EnumerateLocalPrinters()
    {
        // A success with no buffer is read as there being nothing to enumerate, so an empty list
        // is returned.
        if (WinSpool.EnumPrinters(WinSpool.PRINTER_ENUM_LOCAL, null, 2, IntPtr.Zero, 0, out var requiredSize, out _))
        {
            return Array.Empty<WinSpool.PrinterInfo2>();
        }

        var error = Marshal.GetLastWin32Error();
        // Unlike TryGetPrinterInfo, this throws on failure; CheckLegacyPrinter catches it.
        if (error != WinSpool.ERROR_INSUFFICIENT_BUFFER || requiredSize <= 0)
        {
            throw new Win32Exception(error, "EnumPrinters failed to report the buffer size.");
        }

        var buffer = Marshal.AllocHGlobal(requiredSize);
        try
        {
            if (!WinSpool.EnumPrinters(WinSpool.PRINTER_ENUM_LOCAL, null, 2, buffer, requiredSize, out _, out var count))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "EnumPrinters failed.");
            }

            // Entries are packed as an array of fixed-size structs at the start of the buffer, so
            // entry i sits at i times the struct size. For example, if the struct marshals to S
            // bytes, entry 2 starts at 2S.
            var entrySize = Marshal.SizeOf<WinSpool.PrinterInfo2>();
            var printers = new List<WinSpool.PrinterInfo2>(count);
            for (var i = 0; i < count; i++)
            {
                printers.Add(Marshal.PtrToStructure<WinSpool.PrinterInfo2>(buffer + (i * entrySize)));
            }

            return printers;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Checks run in this order: the registry key exists, its Driver value is non-empty, that value
    /// matches the expected DLL name ignoring case, and the file exists in the system directory.
    /// The first failing check is returned.
    /// </summary>
    private static PrinterComponentInfo CheckPortMonitor()
    {
        string? driverDll;
        // The key is disposed before the later checks, since only its Driver value is needed.
        using (var monitorKey = Registry.LocalMachine.OpenSubKey(
                   $@"{MonitorsRegistryKeyPath}\{LanneTecPrinterComponents.MonitorName}"))
        {
            if (monitorKey is null)
            {
                return PrinterComponentInfo.Misconfigured("The LanneTec port monitor is not registered.");
            }

            // A Driver value that is not a string becomes null and is reported as no DLL
            // registered.
            driverDll = monitorKey.GetValue("Driver") as string;
        }

        if (string.IsNullOrEmpty(driverDll))
        {
            return PrinterComponentInfo.Misconfigured(
                $"The LanneTec port monitor has no driver DLL registered. Expected '{LanneTecPrinterComponents.MonitorDllName}'.");
        }

        if (!string.Equals(driverDll, LanneTecPrinterComponents.MonitorDllName, StringComparison.OrdinalIgnoreCase))
        {
            return PrinterComponentInfo.Misconfigured(
                $"Unexpected port monitor DLL '{driverDll}'. Expected '{LanneTecPrinterComponents.MonitorDllName}'.");
        }

        // Monitors are loaded from %SystemRoot%\System32, so a bare name is what spools see.
        var dllPath = Path.Combine(Environment.SystemDirectory, LanneTecPrinterComponents.MonitorDllName);
        // The path uses the expected name, which the previous check showed equals the registered
        // one, ignoring case.
        if (!File.Exists(dllPath))
        {
            return PrinterComponentInfo.Misconfigured($"The port monitor DLL is missing: {dllPath}");
        }

        // The DLL's file version, when present, becomes the Normal entry's description.
        return Normal(GetFileVersion(dllPath));
    }

    /// <summary>
    /// Finds printer queues left behind by a previous version of the LanneTec app.
    /// An enumeration failure is only logged — it says nothing about legacy queues.
    /// </summary>
    private PrinterComponentInfo CheckLegacyPrinter()
    {
        try
        {
            // Queue names are filtered by LegacyLanneTecPrinter.IsLegacyQueueName and sorted
            // ignoring case, so the same set of queues always yields the same text, such as "A,
            // B".
            var legacyQueueNames = EnumerateLocalPrinters()
                .Select(printer => printer.PrinterName)
                .Where(LegacyLanneTecPrinter.IsLegacyQueueName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The comma-joined queue names become the Warning's message.
            return legacyQueueNames.Length == 0
                ? PrinterComponentInfo.Normal
                : PrinterComponentInfo.Warning(string.Join(", ", legacyQueueNames));
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to look for a previous LanneTec app's print queue.");
            return PrinterComponentInfo.Normal;
        }
    }

    /// <summary>
    /// Keys become enum member names; for example, PrinterPipelineComponent.PortMonitor becomes
    /// "PortMonitor". Consumers look entries up by these strings.
    /// </summary>
    private static PrinterStatus ToPrinterStatus(IReadOnlyDictionary<PrinterPipelineComponent, PrinterComponentInfo> components)
        => new(components.ToDictionary(entry => entry.Key.ToString(), entry => entry.Value));

    #endregion
}
