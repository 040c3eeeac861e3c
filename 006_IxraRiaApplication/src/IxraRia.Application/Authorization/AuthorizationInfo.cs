using IxraRia.DataAccess.Api;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Authorization;

/// <summary>
/// The tokens of the stored session, as the backend clients send them.
/// </summary>
internal sealed class AuthorizationInfo(AccessToken accessToken, string authTokenId, string refreshToken, string domain)
    : IAuthorizationInfo
{
    public AccessToken AccessToken { get; } = accessToken;
    public string AuthTokenId { get; } = authTokenId;
    public string RefreshToken { get; } = refreshToken;
    public string Domain { get; } = domain;
}
