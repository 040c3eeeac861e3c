using IxraRia.Common.Diagnostics;

namespace IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

/// <summary>
/// WTS-based production implementation. Delegates to
/// <see cref="SessionProcess.IsRunningInCurrentSession"/>; keeps the
/// interface seam for unit tests.
/// </summary>
public sealed class SessionProcessProbe : ISessionProcessProbe
{
    /// <summary>
    /// Adds no logic beyond the static helper, so tests that stub the interface lose no behaviour.
    /// </summary>
    public bool IsRunningInCurrentSession(string processName) =>
        SessionProcess.IsRunningInCurrentSession(processName);
}
