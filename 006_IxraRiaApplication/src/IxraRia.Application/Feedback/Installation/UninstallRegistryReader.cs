/*
 * Lists every subkey under the machine-wide Uninstall key, first through the 64-bit registry view
 * and then through the 32-bit view, appending them to one list without removing duplicates. Each
 * subkey becomes an entry holding its values as returned by the registry API and, if present, the
 * values of its variables child key. A subkey that vanishes or cannot be read because of security,
 * access or I/O errors is skipped with a warning; other exceptions escape to the caller. Off
 * Windows an empty list is returned.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Feedback.Installation;

// Reads both 64-bit and WOW64 Uninstall branches without expanding REG_EXPAND_SZ environment variables early.
public sealed class UninstallRegistryReader : IUninstallRegistryReader
{
    private const string UninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Used only to build the reported path for the 32-bit view; the read itself still opens
    /// UninstallSubKey through that view.
    /// </summary>
    private const string Uninstall32PhysicalSubKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string BundleVariablesSubKey = "variables";
    /// <summary>
    /// The unnamed default value has an empty name; it is stored under this label, and a value
    /// literally named so would share the key, the later one winning.
    /// </summary>
    private const string DefaultValueDisplayName = "(Default)";
    private readonly ILogger _logger = LogManager.GetLogger();

    public IReadOnlyList<UninstallRegistryEntry> ReadUninstallEntries()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<UninstallRegistryEntry>();
        }

        var entries = new List<UninstallRegistryEntry>();
        // 64-bit entries come first in the list, then 32-bit ones.
        ReadFromView(RegistryView.Registry64, entries);
        ReadFromView(RegistryView.Registry32, entries);
        return entries;
    }

    [SupportedOSPlatform("windows")]
    internal static string BuildKeyPath(RegistryView view, string subKeyName)
    {
        var relativePath = view == RegistryView.Registry32 ? Uninstall32PhysicalSubKey : UninstallSubKey;
        return $"HKLM\\{relativePath}\\{subKeyName}";
    }

    [SupportedOSPlatform("windows")]
    internal static IReadOnlyDictionary<string, object> ReadValues(RegistryKey key)
    {
        // Binary uninstall metadata stays byte[] so consumers decide how to render it.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var valueName in key.GetValueNames())
        {
            var reportedName = valueName.Length == 0 ? DefaultValueDisplayName : valueName;
            // DoNotExpandEnvironmentNames keeps %NAME% text literal in expandable strings; DWORDs
            // come back as int, QWORDs as long, binary as byte[].
            values[reportedName] = key.GetValue(
                valueName,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        return values;
    }

    [SupportedOSPlatform("windows")]
    internal UninstallRegistryEntry ReadEntry(RegistryKey uninstallKey, string subKeyName, string keyPath)
    {
        try
        {
            // Opened read-only; null means the subkey disappeared after enumeration, and it is
            // skipped.
            using var entryKey = uninstallKey.OpenSubKey(subKeyName);
            if (entryKey == null)
            {
                return null;
            }

            return new() { KeyPath = keyPath, Values = ReadValues(entryKey), Variables = ReadVariables(entryKey) };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // The key path is passed with the message so the skipped record can be identified.
            _logger?.Warn(ex, "Skipping unreadable Uninstall record.", keyPath);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyDictionary<string, object> ReadVariables(RegistryKey entryKey)
    {
        // Null when the variables child key is absent, which the collector preserves.
        using var variablesKey = entryKey.OpenSubKey(BundleVariablesSubKey);
        return variablesKey == null ? null : ReadValues(variablesKey);
    }

    [SupportedOSPlatform("windows")]
    private void ReadFromView(RegistryView view, List<UninstallRegistryEntry> entries)
    {
        // The 32-bit view redirects the Uninstall key to its WOW6432Node branch.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var uninstallKey = baseKey.OpenSubKey(UninstallSubKey);
        // A view lacking the Uninstall key simply adds nothing.
        if (uninstallKey == null)
        {
            return;
        }

        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
        {
            // Exceptions other than the three caught in ReadEntry leave this loop and abort the
            // whole read.
            var entry = ReadEntry(uninstallKey, subKeyName, BuildKeyPath(view, subKeyName));
            if (entry != null)
            {
                entries.Add(entry);
            }
        }
    }
}
