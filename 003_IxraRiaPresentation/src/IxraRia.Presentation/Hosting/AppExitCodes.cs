namespace IxraRia.Presentation.Hosting;

/// <summary>
/// These values become the process exit code. Keep them distinct and stable, because anything
/// checking the exit code depends on these numbers.
/// </summary>
public static class AppExitCodes
{
    /// <summary>
    /// Returned when startup completed normally and the application exited normally.
    /// </summary>
    public const int Success = 0;

    /// <summary>
    /// Returned when startup failed unexpectedly.
    /// </summary>
    public const int FatalError = 1;

    /// <summary>
    /// Returned when startup failed because command-line options/configuration were invalid.
    /// </summary>
    public const int OptionsError = 2;

    /// <summary>
    /// Returned when startup integrity check failed.
    /// </summary>
    public const int IntegrityCheckFailed = 3;

    /// <summary>
    /// Returned when startup integrity check could not be completed due to an environment/configuration issue.
    /// </summary>
    public const int IntegrityCheckUnavailable = 4;
}
