namespace IxraRia.Application.Feedback.Installation;

/// <summary>
/// Reads the Windows uninstall registry keys to produce installation records.
/// </summary>
public interface IUninstallRegistryReader
{
    /// <summary>
    /// Reads the uninstall registry keys (all users and HKCU) and returns installation records.
    /// </summary>
    /// <returns>List of uninstall registry entries.</returns>
    IReadOnlyList<UninstallRegistryEntry> ReadUninstallEntries();
}
