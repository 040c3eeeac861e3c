namespace IxraRia.Configuration.Instance;

/// <summary>
/// Represents the parsed application startup arguments.
/// </summary>
public sealed record ApplicationInstanceOptions
{
    /// <summary>
    /// Gets a value indicating whether multi-instance mode is enabled.
    /// </summary>
    public bool EnableMultiInstance { get; init; }

    /// <summary>
    /// Gets the application instance identifier associated with this process.
    /// </summary>
    public Guid? InstanceId { get; init; }

    /// <summary>
    /// Gets the absolute profile directory path assigned to this instance.
    /// </summary>
    public string? ProfilePath { get; init; }

    /// <summary>
    /// Gets backend application base URL override.
    /// </summary>
    public string? BaseApplicationUrl { get; init; }

    /// <summary>
    /// Gets auth service base URL override.
    /// </summary>
    public string? BaseAuthUrl { get; init; }

    /// <summary>
    /// Gets cable rest service base URL override.
    /// </summary>
    public string? BaseCableUrl { get; init; }

    /// <summary>
    /// Gets release storage base URL override (the release feed, the installers and the remote configuration).
    /// </summary>
    public string? ReleaseStorageUrl { get; init; }

    /// <summary>
    /// Gets a value indicating whether tracing mode is enabled.
    /// </summary>
    public bool EnableTracing { get; init; }

    /// <summary>
    /// Gets a value indicating whether native print-monitor launch must be skipped.
    /// </summary>
    public bool SkipPrintMonitorLaunch { get; init; }

    /// <summary>
    /// Gets default options when no startup arguments were provided.
    /// </summary>
    public static ApplicationInstanceOptions Default => new()
    {
        EnableMultiInstance = false,
        InstanceId = null,
        ProfilePath = null,
        BaseApplicationUrl = null,
        BaseAuthUrl = null,
        BaseCableUrl = null,
        EnableTracing = false,
        SkipPrintMonitorLaunch = false
    };
}
