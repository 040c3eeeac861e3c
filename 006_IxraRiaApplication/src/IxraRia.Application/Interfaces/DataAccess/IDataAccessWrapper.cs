/*
 * Single facade over the backend client interfaces. It implements them all directly, also hands
 * out each client through a getter, and exposes the account, directory and document caches. It
 * raises AuthorizationError with a RequestCancellationReason, and raises SessionPaused separately.
 */
using IxraRia.Application.Exceptions;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Interfaces;

/// <summary>
/// FeedbackService, for one, calls GetFeedbackClient and sends through the returned client rather
/// than through the wrapper's own IFeedbackClient members.
/// </summary>
public interface IDataAccessWrapper : IPingServiceClient, ILoginClient, ISessionPauseResumeClient, IUpdateClient, IAccountClient, IDirectoryClient, IDocumentClient, ITaxReturnClient, IUploadClient, IStorageDownloadClient, IFeedbackClient, IOpenInWebClient, IFeatureFlagsClient, ICountryClient
{
    event Action<RequestCancellationReason> AuthorizationError;
    event Action SessionPaused;

    IPingServiceClient GetPingServiceClient();
    ILoginClient GetLoginClient();
    IUpdateClient GetUpdateClient();
    IAccountClient GetAccountClient();
    IDocumentClient GetDocumentClient();
    IDirectoryClient GetDirectoryClient();
    ITaxReturnClient GetTaxReturnClient();
    IFeedbackClient GetFeedbackClient();
    IOpenInWebClient GetOpenInWebClient();
    IFeatureFlagsClient GetFeatureFlagsClient();
    ICountryClient GetCountryClient();
    IUploadClient GetUploadClient();
    IStorageDownloadClient GetStorageDownloadClient();
    ISessionPauseResumeClient GetSessionPauseResumeClient();
    IAccessTokenRefresher GetAccessTokenRefresher();
    /// <summary>
    /// Receives the user information that the clients scoped to that user are set up from.
    /// </summary>
    void InitScopedClients(IUserInfo userInfo);
    IAccountCache GetAccountCache();
    IDirectoryCache GetDirectoryCache();
    IDocumentCache GetDocumentCache();
}
