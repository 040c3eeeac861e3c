using System.Text.Json;

using IxraRia.Common.Logging;

namespace IxraRia.Configuration.Deployment;

/// <summary>
/// Minimal JSON reader for the optional <c>DeploymentConfig.json</c> sidecar next to the executable.
/// Used by <see cref="DeploymentConfig"/> as an additional source for the user-data root.
/// </summary>
/// <remarks>
/// Reads the configuration file from the configured directory. Read-only.
/// </remarks>
public sealed class DeploymentConfigReader
{
    public const string DeploymentConfigFileName = "DeploymentConfig.json";

    private static readonly ILogger Logger = LogManager.GetLogger();

    private readonly string _configDirectory;

    /// <summary>
    /// Constructs reader bound to a specific directory.
    /// </summary>
    public DeploymentConfigReader(string configDirectory) => _configDirectory = configDirectory;

    /// <summary>
    /// Reads <c>DeploymentConfig.json</c> (if present) and returns the recognised values.
    /// Never throws — any IO / parse / shape failure is logged and empty values are returned.
    ///
    /// Recognised top-level keys:
    /// <list type="bullet">
    ///   <item><description><c>appDataRoot</c> (string): overrides the user-data root.</description></item>
    ///   <item><description><c>driveLetter</c> (string): optional drive letter.</description></item>
    ///   <item><description><c>vendor</c> (string): optional vendor name.</description></item>
    ///   <item><description><c>autoUpdate</c> (bool): optional auto-update switch.</description></item>
    /// </list>
    /// Unknown keys are silently ignored so the schema can grow without breaking older builds.
    /// </summary>
    public DeploymentConfigValues Read()
    {
        try
        {
            var path = ResolveConfigFilePath(DeploymentConfigFileName);

            // A path rejected by validation and a missing file both give Empty without a log
            // entry. Having no file is the ordinary case.
            if (path == null || !File.Exists(path))
            {
                return DeploymentConfigValues.Empty;
            }

            // Malformed JSON throws here and ends up in the catch as a warning. The document is
            // disposed at the end of the try block.
            using var document = JsonDocument.Parse(File.ReadAllText(path));

            // An array or scalar root is valid JSON but has no keys, so it means no overrides and
            // is not logged.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return DeploymentConfigValues.Empty;
            }

            // Keys are read independently. A key with the wrong type becomes null on its own, and
            // the other keys are kept.
            return new DeploymentConfigValues(
                ReadString(document.RootElement, "appDataRoot"),
                ReadString(document.RootElement, "driveLetter"),
                ReadString(document.RootElement, "vendor"),
                ReadBool(document.RootElement, "autoUpdate")
            );
        }
        catch (Exception ex)
        {
            // Catches every exception, IO and access errors included, so callers never see a
            // failure, only Empty.
            Logger.Warn(ex, $"Failed to read '{DeploymentConfigFileName}'; using default deployment values.");
            return DeploymentConfigValues.Empty;
        }
    }

    private static string? ReadString(JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
        {
            var asString = value.GetString();
            // Blank or whitespace-only values become null, so a non-null result here is never
            // blank and "   " does not set a root.
            return string.IsNullOrWhiteSpace(asString) ? null : asString;
        }

        return null;
    }

    private static bool? ReadBool(JsonElement root, string propertyName)
    {
        // Only JSON true or false is accepted. The string "true" or the number 1 gives null.
        if (root.TryGetProperty(propertyName, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return value.GetBoolean();
        }

        return null;
    }

    /// <summary>
    /// Validates a relative file name and normalizes the resulting path inside the config directory to
    /// prevent path traversal attacks.
    /// </summary>
    /// <param name="fileName">Relative file name to resolve.</param>
    /// <returns>Normalized absolute path within the config directory, or <c>null</c> if validation fails.</returns>
    private string? ResolveConfigFilePath(string fileName)
    {
        // Reject any input that is not a simple file name to prevent path traversal.
        if (fileName != Path.GetFileName(fileName))
        {
            return null;
        }

        // The directory is normalized first so that the prefix check compares like with like. A
        // relative directory resolves against the current working directory.
        var configDirectory = Path.GetFullPath(_configDirectory);

        var fullPath = Path.GetFullPath(Path.Combine(configDirectory, fileName));

        // Double-check that the normalized path is still within the intended directory.
        if (!fullPath.StartsWith(configDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            // The appended separator keeps a sibling such as "C:\app2\x" from matching the prefix
            // "C:\app".
            return null;
        }

        return fullPath;
    }
}

/// <summary>
/// Optional values read from <see cref="DeploymentConfigReader.DeploymentConfigFileName"/>.
/// All fields are nullable — <c>null</c> means "no override".
/// </summary>
/// <param name="AppDataRoot">
/// Override for the user-data root.
/// </param>
/// <param name="DriveLetter">
/// Optional drive letter.
/// </param>
/// <param name="Vendor">
/// Optional vendor name.
/// </param>
/// <param name="AutoUpdate">
/// Optional auto-update switch. <c>null</c> means "not specified".
/// </param>
public sealed record DeploymentConfigValues(
    string? AppDataRoot,
    string? DriveLetter,
    string? Vendor,
    bool? AutoUpdate
)
{
    /// <summary>
    /// All-null sentinel. Returned by the reader when the file is absent or unreadable so
    /// downstream code can use a single equality check to detect "no overrides".
    /// </summary>
    public static readonly DeploymentConfigValues Empty = new(AppDataRoot: default, DriveLetter: default, Vendor: default, AutoUpdate: default);
}
