/*
 * Turns raw uninstall registry entries into a diagnostics summary. Collect asks the injected
 * reader for entries and hands them to BuildInstallationInfo, which keeps only entries whose
 * DisplayName starts with one of the snapshot prefixes, picks the highest-versioned MSI and bundle
 * among the app entries, and maps them to display summaries. Every kept entry is also copied into
 * the report with byte-array values replaced by a size label. Any exception, whether from reading
 * or from building, is logged and returned as the result's Error instead of being thrown.
 */
using IxraRia.Common.Logging;

namespace IxraRia.Application.Feedback.Installation;

// Derives MSI/bundle install summaries from optional uninstall registry snapshot records.
public sealed class InstallationInfoCollector : IInstallationInfoCollector
{
    /// <summary>
    /// This prefix begins with the first snapshot prefix, so every app entry is also a snapshot
    /// entry; both checks ignore case.
    /// </summary>
    private const string AppDisplayNamePrefix = "LanneTec Desktop App";
    private const string DisplayNameValueName = "DisplayName";
    private const string DisplayVersionValueName = "DisplayVersion";
    private const string InstallDateValueName = "InstallDate";
    private const string WindowsInstallerValueName = "WindowsInstaller";
    private const string BundleVersionValueName = "BundleVersion";

    /// <summary>
    /// An entry whose DisplayName is missing or not a string matches none of these prefixes and is
    /// dropped entirely.
    /// </summary>
    private static readonly string[] SnapshotDisplayNamePrefixes = ["LanneTec", "Dokan"];

    private readonly IUninstallRegistryReader _registryReader;
    private readonly ILogger _logger = LogManager.GetLogger();

    public InstallationInfoCollector(IUninstallRegistryReader registryReader)
    {
        _registryReader = registryReader;
    }

    /// <summary>
    /// Callers get Info (null when nothing matched) or Error, never an exception, since the catch
    /// covers every exception type.
    /// </summary>
    public InstallationInfoResult Collect()
    {
        try
        {
            return new() { Info = BuildInstallationInfo(_registryReader.ReadUninstallEntries()) };
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Installation info collection failed.");
            return new() { Error = ex.Message };
        }
    }

    // Chooses the newest MSI and bundle records by DisplayVersion and keeps all snapshot records for context.
    internal static InstallationInfo BuildInstallationInfo(IReadOnlyList<UninstallRegistryEntry> entries)
    {
        // Filtering happens before any app or type check, so the report lists related non-app
        // entries too.
        var records = entries.Where(IsSnapshotEntry).ToList();
        if (records.Count == 0)
        {
            // With no matching entries, Collect returns a result where both Info and Error are
            // null.
            return null;
        }

        var appRecords = records.Where(IsAppEntry).ToList();
        // A missing or unparseable DisplayVersion ranks as 0.0, so an entry with 1.2.0 beats one
        // without a version; on ties MaxBy keeps the first, and an empty sequence yields null.
        var newestMsi = NewestByDisplayVersion(appRecords.Where(IsMsiEntry));
        var newestBundle = NewestByDisplayVersion(appRecords.Where(IsBundleEntry));
        if (newestMsi == null && newestBundle == null)
        {
            // A record proving LanneTec by name is enough context even when its type flags are absent.
            newestMsi = appRecords.FirstOrDefault();
        }

        // Msi or Bundle may be null here; ToProgramInfo passes null through.
        return new()
        {
            Msi = ToProgramInfo(newestMsi),
            Bundle = ToProgramInfo(newestBundle),
            RegistryEntries = records.Select(ToReportEntry).ToList(),
        };
    }

    // Normalizes the optional Windows Installer InstallDate=YYYYMMDD value for diagnostics display.
    internal static string NormalizeInstallDate(string rawInstallDate)
    {
        // Empty or whitespace-only input yields null rather than an empty string.
        if (string.IsNullOrWhiteSpace(rawInstallDate))
        {
            return null;
        }

        // Only an exact eight-digit yyyyMMdd value parses, and it is rewritten with dashes as
        // yyyy-MM-dd; any other form, such as one with separators, is returned unchanged.
        var isWindowsInstallerDate = DateTime.TryParseExact(
            rawInstallDate,
            "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsedDate);
        return isWindowsInstallerDate
            ? parsedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : rawInstallDate;
    }

    // Parses each DisplayVersion independently so records without this optional metadata do not hide valid snapshots.
    private static UninstallRegistryEntry NewestByDisplayVersion(IEnumerable<UninstallRegistryEntry> entries) =>
        entries.MaxBy(entry =>
            Version.TryParse(FindString(entry, DisplayVersionValueName), out var parsed) ? parsed : new Version(0, 0));

    // SOLID-S: Snapshot classification belongs here instead of on immutable uninstall registry records.
    private static bool IsSnapshotEntry(UninstallRegistryEntry entry)
    {
        var displayName = FindString(entry, DisplayNameValueName);
        return SnapshotDisplayNamePrefixes.Any(prefix =>
            displayName?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static bool IsAppEntry(UninstallRegistryEntry entry) =>
        FindString(entry, DisplayNameValueName)?.StartsWith(AppDisplayNamePrefix, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Only a boxed int equal to 1 counts; a DWORD reads as int, while a string "1" or a QWORD long
    /// would not match.
    /// </summary>
    private static bool IsMsiEntry(UninstallRegistryEntry entry) =>
        entry.Values.GetValueOrDefault(WindowsInstallerValueName) is int flag && flag == 1;

    /// <summary>
    /// Any non-null BundleVersion value counts, whatever its type, so an entry can be both MSI and
    /// bundle.
    /// </summary>
    private static bool IsBundleEntry(UninstallRegistryEntry entry) =>
        entry.Values.GetValueOrDefault(BundleVersionValueName) != null;

    /// <summary>
    /// Returns null both for a missing value and for a value of another type, such as a DWORD int.
    /// </summary>
    private static string FindString(UninstallRegistryEntry entry, string valueName) =>
        entry.Values.GetValueOrDefault(valueName) as string;

    private static InstalledProgramInfo ToProgramInfo(UninstallRegistryEntry entry)
    {
        if (entry == null)
        {
            return null;
        }

        return new()
        {
            DisplayName = FindString(entry, DisplayNameValueName),
            DisplayVersion = FindString(entry, DisplayVersionValueName),
            InstallDate = NormalizeInstallDate(FindString(entry, InstallDateValueName)),
        };
    }

    /// <summary>
    /// KeyPath is kept as is; Variables stays null when the entry had none, so the report
    /// distinguishes absent from empty.
    /// </summary>
    private static UninstallRegistryEntry ToReportEntry(UninstallRegistryEntry entry) =>
        new() { KeyPath = entry.KeyPath, Values = FormatValues(entry.Values), Variables = entry.Variables == null ? null : FormatValues(entry.Variables) };

    // Keeps report content readable by summarizing binary uninstall metadata without exporting raw bytes.
    private static IReadOnlyDictionary<string, object> FormatValues(IReadOnlyDictionary<string, object> values) =>
        values.ToDictionary(
            pair => pair.Key,
            pair => pair.Value is byte[] bytes ? (object)$"binary[{bytes.Length} bytes]" : pair.Value,
            StringComparer.OrdinalIgnoreCase);
}
