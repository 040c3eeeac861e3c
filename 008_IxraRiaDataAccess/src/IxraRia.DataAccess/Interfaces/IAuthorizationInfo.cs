/*
 * Exposes read-only login state: the access token, the auth token id, the refresh token and the
 * domain.
 */
using IxraRia.DataAccess.Api;

namespace IxraRia.DataAccess.Interfaces;

public interface IAuthorizationInfo
{
    AccessToken AccessToken { get; }
    string AuthTokenId { get; }
    string RefreshToken { get; }
    string Domain { get; }
}
