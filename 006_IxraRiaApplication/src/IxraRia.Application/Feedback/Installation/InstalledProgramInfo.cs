namespace IxraRia.Application.Feedback.Installation;

// Display-oriented summary for one LanneTec package without decoding UI language code pages.
public sealed class InstalledProgramInfo
{
    /// <summary>
    /// Null when the registry value is missing or is not a string.
    /// </summary>
    public string DisplayName { get; init; }

    public string DisplayVersion { get; init; }

    // Rendered as yyyy-MM-dd when the raw value uses YYYYMMDD; otherwise kept as read, or null when absent.
    public string InstallDate { get; init; }
}
