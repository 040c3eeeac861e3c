/*
 * JSON shape of the saved mount settings; WinDriveConfig ignores a file whose version differs from
 * CurrentSettingsVersion.
 */
using Newtonsoft.Json;

namespace IxraRia.Drive.Win.Application;

internal class StoredDriveSettings
{
    [JsonProperty("version")]
    public int Version { get; set; } = CurrentSettingsVersion;

    [JsonProperty("mount_path")]
    public string MountPath { get; set; } = string.Empty;

    public static int CurrentSettingsVersion => 1;
}
