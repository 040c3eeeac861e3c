namespace IxraRia.Printer.External.Win;

/// <summary>
/// Components of the Windows print pipeline, keyed by name in the <see cref="Shared.PrinterStatus"/> check result.
/// </summary>
internal enum PrinterPipelineComponent
{
    /// <summary>
    /// Member names become the string keys of the PrinterStatus, so renaming a member changes the
    /// key that consumers see.
    /// </summary>
    Printer,
    Port,
    Driver,
    PortMonitor,
    LegacyPrinter
}

/// <summary>
/// Names under which the LanneTec printer components are registered with Windows.
/// </summary>
public static class LanneTecPrinterComponents
{
    /// <summary>The printer queue.</summary>
    public const string PrinterName = "LanneTec";

    /// <summary>The port the printer prints into.</summary>
    public const string PortName = "LanneTec Printer Port";

    /// <summary>The printer driver attached to the printer.</summary>
    public const string DriverName = "LanneTec Printer Driver";

    /// <summary>
    /// The port monitor, registered at <c>{MonitorsRegistryKeyPath}\{MonitorName}</c>.
    /// </summary>
    public const string MonitorName = "LanneTecPortMonitor";

    /// <summary>The monitor module file registered as the monitor's driver.</summary>
    public const string MonitorDllName = "LanneTecPortMonitor.dll";
}
