namespace IxraRia.Printer.External.PrintMonitor.Win;

/// <summary>
/// Set of exit codes for the print monitor process.
/// </summary>
public enum PrintMonitorExitCodes
{
    /// <summary>The process ended successfully.</summary>
    Success = 0,

    /// <summary>An unhandled exception crashed the process.</summary>
    UnhandledError = 1,

    /// <summary>
    /// Another instance of the monitor is already running in the current user's session; this
    /// invocation exits so it never listens for print jobs twice.
    /// </summary>
    AnotherInstanceAlreadyRunning = 10
}
