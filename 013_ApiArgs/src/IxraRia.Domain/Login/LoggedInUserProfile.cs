namespace IxraRia.Domain.Login;

/// <summary>
/// Represents information about logged in user profile.
/// </summary>
public sealed class LoggedInUserProfile
{
    /// <summary>
    /// Gets the email address.
    /// </summary>
    public required string Email { get; init; }

    /// <summary>
    /// Gets the actor identifier.
    /// </summary>
    public required long Id { get; init; }

    /// <summary>
    /// Gets the actor type.
    /// </summary>
    public required string ActorType { get; init; }

    /// <summary>
    /// Gets the firm domain.
    /// </summary>
    public required string FirmDomain { get; init; }

    /// <summary>
    /// Gets the firm identifier.
    /// </summary>
    public required long FirmId { get; set; }
}
