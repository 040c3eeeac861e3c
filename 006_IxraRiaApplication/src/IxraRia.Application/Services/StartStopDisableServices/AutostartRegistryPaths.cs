namespace IxraRia.Application.Services;

/// <summary>
/// Canonical registry paths for Windows logon autostart.
/// Stored as plain constants so unit tests can verify them without instantiating services.
/// </summary>
public static class AutostartRegistryPaths
{
    /// <summary>HKCU Run key — authoritative "should run at logon" flag.</summary>
    public const string RunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// HKCU StartupApproved\Run key — Windows Task Manager's per-user disable flag.
    /// A (best-effort) 12-byte REG_BINARY entry here marks the Run value as disabled.
    /// </summary>
    public const string StartupApprovedKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Value name under <see cref="RunKeyPath"/> and <see cref="StartupApprovedKeyPath"/>.
    /// Matches the product AssemblyName so it is unique, discoverable in regedit, and easy to remove manually.
    /// </summary>
    public const string RunValueName = "LanneTec";
}
