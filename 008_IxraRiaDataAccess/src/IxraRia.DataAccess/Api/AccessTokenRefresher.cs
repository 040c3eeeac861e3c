using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Api;

/// <summary>
/// Renews the session's access token with its refresh token when the token is about to expire, or when the server
/// rejected it (the rejected token is passed in). One renewal at a time: a caller that waited for another's renewal
/// finds the token already replaced and does nothing.
/// </summary>
internal class AccessTokenRefresher : IAccessTokenRefresher
{
    private static readonly TimeSpan ExpirationMargin = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly IApi _api;
    private readonly IConnectionInfo _connectionInfo;

    public AccessTokenRefresher(IApi api, IConnectionInfo connectionInfo)
    {
        _api = api;
        _connectionInfo = connectionInfo;
    }

    public async Task RefreshAccessTokenIfNeeded(string expiredAccessToken = null)
    {
        if (!IsRefreshNeeded(_connectionInfo.GetAuthorizationInfo(), expiredAccessToken))
            return;

        await _refreshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var authorizationInfo = _connectionInfo.GetAuthorizationInfo();
            if (!IsRefreshNeeded(authorizationInfo, expiredAccessToken))
                return;

            _logger.Info("Refreshing access token", authorizationInfo.AccessToken, authorizationInfo.AuthTokenId);

            var response = await _api.RefreshToken(authorizationInfo.AuthTokenId, authorizationInfo.RefreshToken).ConfigureAwait(false);

            _connectionInfo.SetLoginInfo(response.RefreshToken, response.AuthenticationToken.Id, response.AccessToken);

            _logger.Info("Access token refreshed", _connectionInfo.GetAuthorizationInfo()?.AccessToken);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static bool IsRefreshNeeded(IAuthorizationInfo? authorizationInfo, string? expiredAccessToken)
    {
        // Not signed in: there is nothing to renew.
        if (authorizationInfo?.AccessToken is null || string.IsNullOrEmpty(authorizationInfo.RefreshToken))
            return false;

        if (expiredAccessToken is not null && expiredAccessToken == authorizationInfo.AccessToken.Token)
            return true;

        return authorizationInfo.AccessToken.IsExpiredAfter(ExpirationMargin);
    }
}
