using System.Collections.Generic;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    /// <summary>
    /// Command-line options for the headless Windows print monitor.
    /// </summary>
    /// <remarks>
    /// Register Run key: <c>BravaRel.exe RegisterAutoRun</c> or
    /// <c>RegisterAutoRun=true</c>.
    /// Pass arguments to the tray app after <c>--</c>, e.g.
    /// <c>BravaRel.exe -- --Minimized=true</c>.
    /// </remarks>
    public sealed record PrintMonitorOptions
    {
        public PrintMonitorOptions()
        {
            // Starts as an empty list, never null, so callers can read Count and join it without
            // checks.
            AppArguments = System.Array.Empty<string>();
        }

        public bool RegisterAutoRun { get; init; }

        public IReadOnlyList<string> AppArguments { get; init; }

        /// <summary>
        /// Returns a new instance on each access.
        /// </summary>
        public static PrintMonitorOptions Default => new PrintMonitorOptions();
    }
}
