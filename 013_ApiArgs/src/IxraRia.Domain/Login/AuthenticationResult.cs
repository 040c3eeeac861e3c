namespace IxraRia.Domain.Login;

/// <summary>
/// Represents authentication result.
/// </summary>
public sealed class AuthenticationResult
{
    /// <summary>
    /// Gets the Firm host (domain).
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    /// Gets the access token.
    /// </summary>
    public required string AccessToken { get; init; }

    /// <summary>
    /// Gets the authentication token identifier.
    /// </summary>
    public required string AuthTokenId { get; init; }

    /// <summary>
    /// Gets the refresh token.
    /// </summary>
    public required string RefreshToken { get; init; }

    /// <summary>
    /// Gets the token expiration date.
    /// </summary>
    public required string TokenExpirationDate { get; init; }

    /// <summary>
    /// Gets the user profile information.
    /// </summary>
    public required LoggedInUserProfile UserProfile { get; init; }
}
