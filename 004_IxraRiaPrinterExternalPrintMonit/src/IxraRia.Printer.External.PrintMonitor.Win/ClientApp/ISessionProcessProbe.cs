/*
 * Checks by process name whether a process runs in the current session; SessionProcessProbe
 * implements this.
 */
namespace IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

public interface ISessionProcessProbe
{
    bool IsRunningInCurrentSession(string processName);
}
