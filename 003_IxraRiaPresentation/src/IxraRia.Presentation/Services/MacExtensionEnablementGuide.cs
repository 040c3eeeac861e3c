using System.Diagnostics;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Shows the user where the drive's file provider extension is enabled: the Extensions pane of the macOS settings.
/// </summary>
public sealed class MacExtensionEnablementGuide : IMacExtensionEnablementGuide
{
    private const string ExtensionsSettingsUrl = "x-apple.systempreferences:com.apple.ExtensionsPreferences";

    public Task OpenAsync()
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("The drive's file provider extension exists on macOS only.");
        }

        Process.Start(new ProcessStartInfo { FileName = "open", ArgumentList = { ExtensionsSettingsUrl } });
        return Task.CompletedTask;
    }
}
