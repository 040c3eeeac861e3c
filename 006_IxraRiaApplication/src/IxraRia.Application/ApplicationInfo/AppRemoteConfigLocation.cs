namespace IxraRia.Application.ApplicationInfo;

/// <summary>
/// Specifies the location of the application's remote configuration file and the interval at which it should be checked
/// for updates.
/// </summary>
/// <param name="ConfigUri">
/// The URL of the remote configuration file, which contains deployment settings.
/// </param>
/// <param name="CheckInterval">The interval at which the remote configuration file should be checked for updates.</param>
public sealed record AppRemoteConfigLocation(Uri ConfigUri, TimeSpan CheckInterval)
{
    /// <summary>Relative path to the remote configuration file (shared filename across environments).</summary>
    private const string ConfigFileName = "AppRemoteConfig_V1.json";

    /// <summary>
    /// Gets the configuration location for the production environment, including the remote deployment config URL and
    /// the check interval.
    /// </summary>
    /// <value>
    /// An <see cref="AppRemoteConfigLocation"/> instance representing the production configuration source.
    /// </value>
    public static AppRemoteConfigLocation Prod { get; } =
        new(
            new Uri($"{ReleaseStorage.ProdUrl}{ConfigFileName}"),
            TimeSpan.FromDays(1));

    /// <summary>
    /// Gets the default configuration location for the QA environment, including the URL and check interval for
    /// staging.
    /// </summary>
    /// <value>
    /// An <see cref="AppRemoteConfigLocation"/> instance representing the QA configuration settings.
    /// </value>
    public static AppRemoteConfigLocation Qa { get; } =
        new(
            new Uri($"https://staging-desktop.example/qa/{ConfigFileName}"),
            TimeSpan.FromMinutes(5));
}
