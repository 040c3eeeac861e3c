namespace IxraRia.Configuration.Instance;

/// <summary>
/// Provides process-wide access to application instance options.
/// </summary>
public static class ApplicationInstanceContext
{
    /// <summary>
    /// Holds Default until Initialize runs. Each later Initialize call replaces the whole options
    /// object.
    /// </summary>
    private static ApplicationInstanceOptions _options = ApplicationInstanceOptions.Default;

    /// <summary>
    /// Gets current application-wide instance options.
    /// </summary>
    public static ApplicationInstanceOptions Options => _options;

    /// <summary>
    /// Initializes application-wide instance options.
    /// </summary>
    public static void Initialize(ApplicationInstanceOptions options)
    {
        // Null is rejected, so Options never returns null.
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }
}
