namespace IxraRia.Application.Interfaces;

/// <summary>
/// Provides a small abstraction around process-wide shutdown operations.
/// Using this interface keeps the call-sites testable and decoupled from the
/// static <see cref="Environment.Exit(int)"/> API.
/// </summary>
public interface IApplicationShutdown
{
    /// <summary>
    /// Immediately terminates the current process with the specified exit code.
    /// This method is expected to never return.
    /// </summary>
    /// <param name="exitCode">Exit code to return to the operating system.</param>
    void ExitImmediately(int exitCode);
}
