/*
 * Provides the application's backend clients by delegating every creation method to the static
 * DataAccess class. The constructor first hands that class the connection info, reachability
 * reporter, HTTP client, application and auth base URLs, and the update release URIs. The create
 * methods then pass straight through, and the account, directory and document clients also receive
 * the cache supplied by the caller.
 */
using IxraRia.Application.Interfaces;
using IxraRia.DataAccess;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application;

public sealed class BackendClientFactory : IBackendClientFactory
{
    public BackendClientFactory(IServerReachabilityReporter reachabilityReporter, IConnectionInfo connectionInfo,
                                IApiHttpClient apiHttpClient, IApplicationSetup applicationSetup)
    {
        // The update settings supply both release URIs passed below.
        var updateConfig = applicationSetup.UpdateConfig;

        // This configures static state shared by the whole process rather than this instance, so
        // the pass-through methods below rely on this call having run.
        DataAccess.DataAccess.InitDataAccess(
            connectionInfo,
            reachabilityReporter,
            apiHttpClient,
            applicationSetup.BaseApplicationUrl,
            applicationSetup.BaseAuthUrl,
            updateConfig.ReleaseStorageUri,
            updateConfig.ReleaseInfoUri);
    }
    
    public IPingServiceClient CreatePingClient() => DataAccess.DataAccess.CreatePingClient();

    public ILoginClient CreateLoginClient() => DataAccess.DataAccess.CreateLoginClient();

    public ISessionPauseResumeClient CreateSessionPauseResumeClient() => DataAccess.DataAccess.CreateSessionPauseResumeClient();

    /// <summary>
    /// Unlike the other methods, this one calls GetUpdateClient rather than a Create method on
    /// DataAccess.
    /// </summary>
    public IUpdateClient CreateUpdateClient() => DataAccess.DataAccess.GetUpdateClient();

    public IUploadClient CreateUploadClient() => DataAccess.DataAccess.CreateUploadClient();

    public IStorageDownloadClient CreateStorageDownloadClient() => DataAccess.DataAccess.CreateStorageDownloadClient();

    public IFeedbackClient CreateFeedbackClient() => DataAccess.DataAccess.CreateFeedbackClient();
    
    public ICountryClient CreateCountryClient() => DataAccess.DataAccess.CreateCountryClient();

    /// <summary>
    /// The caller owns the cache and passes it in. This factory stores no caches itself.
    /// </summary>
    public IAccountClient CreateAccountClient(IAccountCache accountCache) => DataAccess.DataAccess.CreateAccountClient(accountCache);

    public IDirectoryClient CreateDirectoryClient(IDirectoryCache directoryCache) => DataAccess.DataAccess.CreateDirectoryClient(directoryCache);

    public IDocumentClient CreateDocumentClient(IDocumentCache documentCache) => DataAccess.DataAccess.CreateDocumentClient(documentCache);

    public ITaxReturnClient CreateTaxReturnClient() => DataAccess.DataAccess.CreateTaxReturnClient();

    public IOpenInWebClient CreateOpenInWebClient() => DataAccess.DataAccess.CreateOpenInWebClient();
    
    public IFeatureFlagsClient CreateFeatureFlagsClient() => DataAccess.DataAccess.CreateFeatureFlagsClient();

    public IAccessTokenRefresher CreateAccessTokenRefresher() => DataAccess.DataAccess.CreateAccessTokenRefresher();
}
