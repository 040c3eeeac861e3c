namespace IxraRia.Application.Interfaces;

/// <summary>
/// Manages a per-user Windows logon autostart entry for the application.
/// Uses HKCU via <c>IRegistry</c> and never requires elevation.
/// </summary>
public interface IAutostartService
{
    /// <summary>
    /// Returns <c>true</c> on Windows, <c>false</c> on other platforms.
    /// Startup-sync callers should skip all operations when this is <c>false</c>.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Returns <c>true</c> when the app has an autostart entry in
    /// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>
    /// AND Windows has not disabled it via the StartupApproved key.
    /// Returns <c>false</c> on non-Windows platforms.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Enables or disables autostart by creating/removing the Run entry
    /// and writing/flipping the StartupApproved state.
    /// No-op on non-Windows platforms.
    /// </summary>
    void SetEnabled(bool enabled);

    /// <summary>
    /// Ensures the Run entry exists with the exact expected value.
    /// Safe to call on every startup — idempotent.
    /// Does nothing if the user previously disabled autostart via Windows Task Manager.
    /// No-op on non-Windows platforms.
    /// </summary>
    void EnsureRegistered();
}
