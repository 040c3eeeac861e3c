using static IxraRia.Configuration.ApplicationInfo;

namespace IxraRia.Configuration.Deployment;

/// <summary>
/// Provides access to the machine-level deployment configuration. The values are read once, on first access,
/// via <see cref="DeploymentConfigReader"/>.
/// </summary>
public static class DeploymentConfig
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Read once. An exception thrown by Read is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<DeploymentConfigValues> Values =
        new(() => new DeploymentConfigReader(IxraRiaData.CommonAppDataDir).Read());

    public static string? AppDataRoot => Values.Value.AppDataRoot;
    public static string? DriveLetter => Values.Value.DriveLetter;
    public static string? Vendor => Values.Value.Vendor;
    public static bool? AutoUpdate => Values.Value.AutoUpdate;

    /// <summary>
    /// True only for an explicit false; a null (unconfigured) AutoUpdate counts as unmanaged.
    /// </summary>
    public static bool IsManaged => Values.Value.AutoUpdate == false;
}
