namespace IxraRia.Printer.External.PrintMonitor.Win;

/// <summary>
/// Windows Autostart-registry operations the print monitor needs: both the
/// machine-wide presence check and the per-user current-user Run-value
/// management. Extracted as an interface so unit tests can stub the
/// registry without actually touching it.
/// </summary>
public interface IAutostartRegistry
{
    /// <summary>
    /// True when a machine-wide autostart is registered — i.e.
    /// <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Run</c> contains a
    /// value named <paramref name="valueName"/>.
    /// </summary>
    bool IsRegisteredMachineWide(string valueName);

    /// <summary>
    /// True when the current user has their own per-user autostart
    /// registered — i.e. <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>
    /// contains a value named <paramref name="valueName"/>.
    /// </summary>
    bool IsRegisteredForCurrentUser(string valueName);

    /// <summary>
    /// Registers <paramref name="command"/> under <paramref name="valueName"/>
    /// in the current user's Autostart key. Returns <c>false</c> if the write fails.
    /// </summary>
    bool TryRegisterForCurrentUser(string valueName, string command);
}
