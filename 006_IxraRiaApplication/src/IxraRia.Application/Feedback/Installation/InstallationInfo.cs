/*
 * Describes how the app was installed; InstalledViaBundle is true exactly when Bundle is set.
 */
namespace IxraRia.Application.Feedback.Installation;

public sealed class InstallationInfo
{
    public InstalledProgramInfo? Msi { get; init; }
    public InstalledProgramInfo? Bundle { get; init; }
    public bool InstalledViaBundle => Bundle != null;
    public required IReadOnlyList<UninstallRegistryEntry> RegistryEntries { get; init; }
}
