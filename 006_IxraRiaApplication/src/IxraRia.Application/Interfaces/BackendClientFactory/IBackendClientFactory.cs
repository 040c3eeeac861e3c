/*
 * Factory that creates one backend client per API area, from ping and login through uploads and
 * documents to feature flags and access-token refreshing.
 */
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Interfaces;

public interface IBackendClientFactory
{
    IPingServiceClient CreatePingClient();
    ILoginClient CreateLoginClient();
    ISessionPauseResumeClient CreateSessionPauseResumeClient();

    IUpdateClient CreateUpdateClient();
    IUploadClient CreateUploadClient();
    IStorageDownloadClient CreateStorageDownloadClient();
    IFeedbackClient CreateFeedbackClient();

    ICountryClient CreateCountryClient();

    /// <summary>
    /// Account, directory and document clients are the only ones built with an argument: the
    /// matching cache.
    /// </summary>
    IAccountClient CreateAccountClient(IAccountCache accountCache);
    IDirectoryClient CreateDirectoryClient(IDirectoryCache directoryCache);
    IDocumentClient CreateDocumentClient(IDocumentCache documentCache);
    ITaxReturnClient CreateTaxReturnClient();
    IOpenInWebClient CreateOpenInWebClient();
    IFeatureFlagsClient CreateFeatureFlagsClient();
    IAccessTokenRefresher CreateAccessTokenRefresher();
}
