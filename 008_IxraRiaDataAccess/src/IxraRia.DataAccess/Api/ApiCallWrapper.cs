using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Api;

/// <summary>
/// Runs the clients' calls on the API. A call that needs the user's authorization gets a fresh access token
/// first, and once more (with one retry) when the server answers that the token it was sent with has expired.
/// </summary>
internal class ApiCallWrapper : IApiCallWrapper
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IApi _api;
    private readonly IConnectionInfo _connectionInfo;
    private readonly IAccessTokenRefresher _accessTokenRefresher;

    public ApiCallWrapper(IApi api, IConnectionInfo connectionInfo, IAccessTokenRefresher accessTokenRefresher)
    {
        _api = api;
        _connectionInfo = connectionInfo;
        _accessTokenRefresher = accessTokenRefresher;
    }

    public async Task<T> ExecuteApiCall<T>(Func<IApi, Task<T>> call, bool authRequired = true)
    {
        if (!authRequired)
        {
            return await call(_api).ConfigureAwait(false);
        }

        await _accessTokenRefresher.RefreshAccessTokenIfNeeded().ConfigureAwait(false);
        var sentAccessToken = _connectionInfo.GetAuthorizationInfo()?.AccessToken?.Token;

        try
        {
            return await call(_api).ConfigureAwait(false);
        }
        catch (AuthorizationException ex) when (ex.AuthErrorCode == AuthorizationErrorCodes.AccessTokenExpired && sentAccessToken is not null)
        {
            _logger.Info("Access token expired on the server; refreshing it and repeating the call", ex.FailureContext);
            await _accessTokenRefresher.RefreshAccessTokenIfNeeded(sentAccessToken).ConfigureAwait(false);

            return await call(_api).ConfigureAwait(false);
        }
    }

    public Task ExecuteApiCall(Func<IApi, Task> call, bool authRequired = true)
    {
        return ExecuteApiCall(async api =>
        {
            await call(api).ConfigureAwait(false);
            return true;
        }, authRequired);
    }
}
