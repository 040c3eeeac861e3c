using Newtonsoft.Json;

namespace IxraRia.Domain.Update;

/// <summary>
/// Release info from the cloud.
/// </summary>
public record ReleaseInfo
{
    /// <summary>
    /// Gets the version.
    /// </summary>
    [JsonProperty("version")]
    public required string Version { get; set; }

    /// <summary>
    /// Gets the minimal supported version.
    /// </summary>
    public string MinimalSupportedVersion { get; set; } = string.Empty;

    /// <summary>
    /// Gets the installer x64 path.
    /// </summary>
    [JsonProperty("installer_x64_path")]
    public required string InstallerX64Path { get; set; }

    /// <summary>
    /// Gets the installer ARM64 path.
    /// </summary>
    [JsonProperty("installer_arm64_path")]
    public required string InstallerArm64Path { get; set; }
}
