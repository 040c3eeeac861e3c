/*
 * Picks the installer for the operating system on each call: Windows first, then macOS, and
 * otherwise the unsupported installer, so other platforms still get an ISetupInstaller.
 */
using System;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services.Update;

namespace IxraRia.Application.Services.Update;

/// <summary>
/// Resolves the installer for the running OS.
/// </summary>
internal static class SetupInstallerFactory
{
    public static ISetupInstaller Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsSetupInstaller();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacSetupInstaller();
        }

        return new UnsupportedSetupInstaller();
    }
}
