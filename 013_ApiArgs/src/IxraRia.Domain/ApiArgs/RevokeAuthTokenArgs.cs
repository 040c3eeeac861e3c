namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents revoke authentication request args.
/// </summary>
public sealed class RevokeAuthTokenArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RevokeAuthTokenArgs"/> class.
    /// </summary>
    /// <param name="firmSubDomain">The firm subdomain.</param>
    /// <param name="firmHost">The firm host.</param>
    /// <param name="accessToken">The access token.</param>
    /// <param name="authTokenId">The authentication token identifier.</param>
    /// <param name="refreshToken">The refresh token.</param>
    public RevokeAuthTokenArgs(string firmSubDomain, string firmHost, string accessToken, string authTokenId, string refreshToken)
    {
        // Carries the same three token values as AuthenticationResult, plus the firm's sub-domain
        // and host. All five are stored as given, with no check for null or empty.
        FirmSubDomain = firmSubDomain;
        FirmHost = firmHost;
        AccessToken = accessToken;
        AuthTokenId = authTokenId;
        RefreshToken = refreshToken;
    }

    /// <summary>
    /// Gets the firm sub-domain.
    /// </summary>
    public string FirmSubDomain { get; }

    /// <summary>
    /// Gets the firm host.
    /// </summary>
    public string FirmHost { get; }

    /// <summary>
    /// Gets the access token.
    /// </summary>
    public string AccessToken { get; }

    /// <summary>
    /// Gets the authentication token identifier.
    /// </summary>
    public string AuthTokenId { get; }

    /// <summary>
    /// Gets the refresh token.
    /// </summary>
    public string RefreshToken { get; }
}
