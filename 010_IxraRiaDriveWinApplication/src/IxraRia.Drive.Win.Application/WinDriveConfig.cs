using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DokanNet;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Configuration.Deployment;

namespace IxraRia.Drive.Win.Application
{
    /// <summary>
    /// Windows drive configuration.
    /// </summary>
    /// <param name="UncName"> Network shared drive (UNC) server name. </param>
    /// <param name="Options"> Dokan-specific options. </param>
    /// <param name="SingleThreaded"> Whether Dokan should trigger only one thread to query the underlying storage. </param>
    public record WinDriveConfig(string? UncName, DokanOptions Options, bool SingleThreaded)
    {
        /// <summary> Desired time available to finish tasks before Dokan forcefully kills the virtual drive. </summary>
        public static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(20);

        /// <summary> Default timeout to wait drive to finish mounting. </summary>
        private static readonly TimeSpan MountTimeoutHeadroom = TimeSpan.FromSeconds(10);

        private static readonly ILogger _logger = LogManager.GetLogger(callerFilePath: "IxraRia/IxraRia.Drive.Win.Application/WinDriveConfig.cs");
        private static readonly string SettingsFileName = "mount-settings";
        private static readonly string SettingsFileExtension = ".json";

        public const string DefaultMountPoint = "T:";

        internal const DokanOptions MountOptions = DokanOptions.CurrentSession | DokanOptions.CaseSensitive;

        public static string SettingsFilePath =>
            IxraRia.Application.ApplicationContext.AppData.AppFolder.Combine([SettingsFileName + SettingsFileExtension]);

        // Desired timeout value needs to account for both the time to mount the file-system and the maximum time Dokan will wait to fail.
        public static TimeSpan MountTimeout => OperationTimeout + MountTimeoutHeadroom;

        public string MountPoint { get; set; } = DefaultMountPoint;

        public static WinDriveConfig CreateDefaultWithoutSettings()
        {
            return new WinDriveConfig(
                UncName: null,
                Options: MountOptions,
                SingleThreaded: false);
        }

        public static WinDriveConfig CreateDefault()
        {
            var config = CreateDefaultWithoutSettings();
            if (TryLoad(out var storedDriveSettings))
            {
                if (IsValidDrive(storedDriveSettings.MountPath))
                {
                    config.MountPoint = storedDriveSettings.MountPath;
                    return config;
                }

                _logger.Warn($"Mount path read from settings is invalid: '{storedDriveSettings.MountPath}'.");
            }

            config.MountPoint = ResolveInitialMountPoint(DeploymentConfig.DriveLetter);
            config.Save();
            return config;
        }

        public void Save()
        {
            try
            {
                var storedSettings = new StoredDriveSettings
                {
                    MountPath = MountPoint,
                    Version = StoredDriveSettings.CurrentSettingsVersion
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(storedSettings, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(SettingsFilePath, json);
            }
            catch (Exception e)
            {
                _logger.Warn(e, $"Unable to save drive mount settings to {SettingsFilePath}.");
            }
        }

        /// <summary>
        /// Resolves the first-run mount letter from installer metadata.
        /// </summary>
        /// <remarks>
        /// INNO setup records the letter selected during installation for the LanneTec folder open hint. It may be
        /// missing or malformed; fall back to <see cref="DefaultMountPoint"/> so Dokan is not
        /// started with an invalid mount point.
        /// </remarks>
        internal static string ResolveInitialMountPoint(string? installerDriveLetter)
        {
            if (string.IsNullOrWhiteSpace(installerDriveLetter))
            {
                return DefaultMountPoint;
            }

            var normalizedLetter = installerDriveLetter.Trim().TrimEnd(':');
            if (normalizedLetter.Length == 1 && char.IsLetter(normalizedLetter[0]))
            {
                return $"{char.ToUpperInvariant(normalizedLetter[0])}:";
            }

            _logger.Warn($"Installer drive letter '{installerDriveLetter}' is invalid; falling back to '{DefaultMountPoint}'.");
            return DefaultMountPoint;
        }

        private static bool TryLoad([NotNullWhen(true)] out StoredDriveSettings storedDriveSettings)
        {
            storedDriveSettings = null!;
            if (!File.Exists(SettingsFilePath))
            {
                return false;
            }
            try
            {
                var json = File.ReadAllText(SettingsFilePath);
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<StoredDriveSettings>(json);
                if (parsed?.Version != StoredDriveSettings.CurrentSettingsVersion)
                {
                    return false;
                }

                storedDriveSettings = parsed;
                return true;
            }
            catch (Exception e)
            {
                _logger.Warn(e, $"Unable to read {SettingsFilePath}. Using default drive mount settings.");
                return false;
            }
        }

        private static bool IsValidDrive(string? drive)
        {
            return drive is { Length: 2 } && char.IsLetter(drive[0]) && drive[1] == ':';
        }
    }
}
