namespace IxraRia.Application.Services.Update;

/// <summary>
/// Describes what an installer did with a downloaded update.
/// </summary>
public sealed record SetupInstallResult(SetupInstallOutcome Outcome, string? Details = null)
{
    /// <summary>
    /// The installer could not act and nothing was left for the user either.
    /// </summary>
    public static SetupInstallResult Failed(string details) => new(SetupInstallOutcome.Failed, details);
}
