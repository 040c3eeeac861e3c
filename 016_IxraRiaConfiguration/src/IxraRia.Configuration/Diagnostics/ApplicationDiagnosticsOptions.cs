namespace IxraRia.Configuration.Diagnostics;

/// <summary>
/// Nullable, so an option that was not given stays null, distinct from an explicit false.
/// </summary>
public class ApplicationDiagnosticsOptions
{
    /// <summary>
    /// Gets or sets whether diagnostics output to standard error console is enabled.
    /// </summary>
    public bool? EnableDiagnosticsLogging { get; set; }
}
