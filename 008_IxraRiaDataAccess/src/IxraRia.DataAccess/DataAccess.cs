using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Clients;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess;

/// <summary>
/// Builds the clients of the service's API. <see cref="InitDataAccess"/> sets up the one API connection they share;
/// the domain info of the signed-in firm then points the firm's calls at its own host.
/// </summary>
public static class DataAccess
{
    private static readonly IReadOnlyList<TimeSpan> AppRemoteConfigRetryDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    private static readonly object Sync = new();

    private static IConnectionInfo? _connectionInfo;
    private static Api.Api? _api;
    private static IAccessTokenRefresher? _accessTokenRefresher;
    private static IApiCallWrapper? _apiCallWrapper;
    private static IUpdateClient? _updateClient;

    public static void InitDataAccess(
        IConnectionInfo connectionInfo,
        IServerReachabilityReporter reachabilityReporter,
        IApiHttpClient apiHttpClient,
        Uri? baseApplicationUrl,
        Uri? baseAuthUrl,
        Uri releaseStorageUri,
        Uri releaseInfoUri)
    {
        var api = new Api.Api(connectionInfo, reachabilityReporter, apiHttpClient, baseApplicationUrl, baseAuthUrl);
        var accessTokenRefresher = new Api.AccessTokenRefresher(api, connectionInfo);

        lock (Sync)
        {
            _connectionInfo = connectionInfo;
            _api = api;
            _accessTokenRefresher = accessTokenRefresher;
            _apiCallWrapper = new Api.ApiCallWrapper(api, connectionInfo, accessTokenRefresher);
            _updateClient = new UpdateClient(releaseStorageUri, releaseInfoUri, connectionInfo.UserAgent);
        }
    }

    /// <summary>Points the firm's calls at <c>{subDomain}.{host}</c> (same scheme and port).</summary>
    public static void SetDomainInfo(string subDomain, string host) => GetApi().SetDomainClusterHost(subDomain, host);

    /// <summary>Points the calls back at the configured host.</summary>
    public static void ClearDomainInfo() => GetApi().ClearDomainClusterHost();

    public static IPingServiceClient CreatePingClient() => new PingServiceClient(ConnectionInfo, ApiCallWrapper);

    public static ILoginClient CreateLoginClient() => new LoginClient(ConnectionInfo, ApiCallWrapper);

    public static ISessionPauseResumeClient CreateSessionPauseResumeClient() => new SessionPauseResumeClient(ConnectionInfo, ApiCallWrapper);

    public static IUpdateClient GetUpdateClient()
    {
        lock (Sync)
        {
            return _updateClient ?? throw NotInitialized();
        }
    }

    public static IUploadClient CreateUploadClient() => new UploadClient(ConnectionInfo, ApiCallWrapper);

    public static IStorageDownloadClient CreateStorageDownloadClient() => new StorageDownloadClient(ConnectionInfo, ApiCallWrapper);

    public static IFeedbackClient CreateFeedbackClient() => new FeedbackClient(ConnectionInfo, ApiCallWrapper);

    public static ICountryClient CreateCountryClient() => new CountryClient(ConnectionInfo, ApiCallWrapper);

    public static IAccountClient CreateAccountClient(IAccountCache accountCache) => new AccountClient(ConnectionInfo, ApiCallWrapper, accountCache);

    public static IDirectoryClient CreateDirectoryClient(IDirectoryCache directoryCache) => new DirectoryClient(ConnectionInfo, ApiCallWrapper, directoryCache);

    public static IDocumentClient CreateDocumentClient(IDocumentCache documentCache) => new DocumentClient(ConnectionInfo, ApiCallWrapper, documentCache);

    public static ITaxReturnClient CreateTaxReturnClient() => new TaxReturnClient(ConnectionInfo, ApiCallWrapper);

    public static IOpenInWebClient CreateOpenInWebClient() => new OpenInWebClient(ConnectionInfo, ApiCallWrapper);

    public static IFeatureFlagsClient CreateFeatureFlagsClient() => new FeatureFlagsClient(ConnectionInfo, ApiCallWrapper);

    /// <summary>The session's one token refresher (its renewals do not overlap).</summary>
    public static IAccessTokenRefresher CreateAccessTokenRefresher()
    {
        lock (Sync)
        {
            return _accessTokenRefresher ?? throw NotInitialized();
        }
    }

    /// <summary>The client of the remote configuration file; it needs no API connection.</summary>
    public static IAppRemoteConfigClient CreateAppRemoteConfigClient(Uri configUri, string userAgent) =>
        new AppRemoteConfigClient(configUri, userAgent, AppRemoteConfigRetryDelays);

    private static IConnectionInfo ConnectionInfo
    {
        get
        {
            lock (Sync)
            {
                return _connectionInfo ?? throw NotInitialized();
            }
        }
    }

    private static IApiCallWrapper ApiCallWrapper
    {
        get
        {
            lock (Sync)
            {
                return _apiCallWrapper ?? throw NotInitialized();
            }
        }
    }

    private static Api.Api GetApi()
    {
        lock (Sync)
        {
            return _api ?? throw NotInitialized();
        }
    }

    private static InvalidOperationException NotInitialized() =>
        new("DataAccess is not initialized: call DataAccess.InitDataAccess first.");
}
