/*
 * Finds the current Windows user's profile directory from the ProfileImagePath value under the
 * HKLM ProfileList key named by the user's SID. When that lookup fails it falls back to the
 * UserProfile special folder. Each failing step is logged and reported as false, so the public
 * method only has to choose between the two sources.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

using Microsoft.Win32;

using IxraRia.Common.Logging;

namespace IxraRia.Configuration.Utils;

[SupportedOSPlatform("windows")]
internal static class UserProfile
{
    private static readonly ILogger Logger = LogManager.GetLogger();

    public static string ResolveCurrentUserProfilePath()
    {
        if (TryGetUserProfilePath(WindowsIdentity.GetCurrent(), out var userProfilePath))
        {
            return userProfilePath;
        }

        Logger.Warn("Failed to resolve user profile path. Falling back to environment variable.");
        // Used when the registry lookup fails; GetFolderPath returns an empty string if the folder
        // is unavailable.
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    private static bool TryGetUserProfilePath(WindowsIdentity userIdentity, out string userProfilePath)
    {
        userProfilePath = string.Empty;

        if (userIdentity.User is null)
        {
            Logger.Warn($"Could not get user SID for user: '{userIdentity}'.");
            return false;
        }

        // The SID string is the subkey name under ProfileList.
        var sid = userIdentity.User.Value;
        if (string.IsNullOrEmpty(sid))
        {
            Logger.Warn($"SID is not set for user: '{userIdentity}'.");
            return false;
        }

        const string rootRegistryKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        var registryKeyPath = $@"{rootRegistryKeyPath}\{sid}";

        try
        {
            using var registryKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);
            if (registryKey is null)
            {
                Logger.Warn("Failed to open registry key 'HKLM\\" + registryKeyPath + "'.");
                return false;
            }

            // RegistryKey.GetValue expands environment variables in REG_EXPAND_SZ data by default,
            // so the result is a usable path.
            var value = registryKey.GetValue("ProfileImagePath");
            if (value is null)
            {
                Logger.Warn("Failed to read registry value 'HKLM\\" + registryKeyPath + "\\ProfileImagePath'.");
                return false;
            }

            var path = value.ToString();
            if (string.IsNullOrEmpty(path))
            {
                Logger.Warn("Registry value 'HKLM\\" + registryKeyPath + "\\ProfileImagePath' is empty.");
                return false;
            }

            userProfilePath = path;
            return true;
        }
        catch (Exception exception)
        {
            // Exceptions, for example when registry access is denied, become false so the
            // environment fallback still runs.
            Logger.Error(exception, "Failed to get user profile path.");
            return false;
        }
    }
}
