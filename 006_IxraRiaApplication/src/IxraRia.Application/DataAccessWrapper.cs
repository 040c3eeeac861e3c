/*
 * Presents one object that implements every backend client interface the application uses and
 * forwards each call to an inner client built by an IBackendClientFactory. The constructor builds
 * the clients that need no logged-in user. InitScopedClients must run after login to build the
 * per-user caches and the account, directory, document, tax return, open-in-web and feature flag
 * clients; until then, calls to those throw InvalidOperationException. Most forwarded calls run
 * through ExecuteClientRequest. It asks ProcessServerException to turn session pause,
 * authorization, logged-out and offline failures into RequestCancelledException, and to raise
 * SessionPaused or AuthorizationError on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess;
using IxraRia.DataAccess.Api.Countries;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Clients;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.Login;
using IxraRia.Domain.Update;
using IxraRia.Domain.WebActions;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Application
{
    /// <summary>
    /// The same instance is handed out as every client type it implements, and each interface
    /// method checks that its inner client exists before forwarding to it.
    /// </summary>
    public class DataAccessWrapper
        : IDataAccessWrapper,
            IPingServiceClient,
            ILoginClient,
            ISessionPauseResumeClient,
            IUpdateClient,
            IAccountClient,
            IDirectoryClient,
            IDocumentClient,
            ITaxReturnClient,
            IUploadClient,
            IStorageDownloadClient,
            IFeedbackClient,
            IOpenInWebClient,
            IFeatureFlagsClient,
            ICountryClient
    {
        /// <summary>
        /// Source of every inner client and of the access token refresher; it is used by the
        /// constructor, InitScopedClients and GetAccessTokenRefresher.
        /// </summary>
        private readonly IBackendClientFactory _clients;
        /// <summary>
        /// Read only in ProcessServerException, to decide whether an empty-token failure counts as
        /// a logged-out cancellation.
        /// </summary>
        private readonly IAppStateProvider _appState;
        private readonly IEventBus _eventBus;
        private readonly IApplicationSetup _applicationSetup;
        private readonly ILogger _logger;

        /// <summary>
        /// Per-user caches, null until InitScopedClients runs. After that, the Get*Cache methods
        /// return them, and the account, directory and document clients are built over them.
        /// </summary>
        private IAccountCache? _accountCache;
        private IDirectoryCache? _directoryCache;
        private IDocumentCache? _documentCache;

        /// <summary>
        /// Inner clients the wrapper forwards to. Ping, login, session pause/resume, update,
        /// upload, storage download, feedback and country are set in the constructor; the rest stay
        /// null until InitScopedClients, and the matching Ensure guard throws while one is null.
        /// </summary>
        private IPingServiceClient? _pingServiceClient;
        private ILoginClient? _loginClient;
        private IUpdateClient? _updateClient;
        private IAccountClient? _accountClient;
        private IDirectoryClient? _directoryClient;
        private IDocumentClient? _documentClient;
        private ITaxReturnClient? _taxReturnClient;
        private IUploadClient? _uploadClient;
        private IStorageDownloadClient? _storageDownloadClient;
        private IFeedbackClient? _feedbackClient;
        private IOpenInWebClient? _openInWebClient;
        private IFeatureFlagsClient? _featureFlagsClient;
        private ICountryClient? _countryClient;
        private ISessionPauseResumeClient? _sessionPauseResumeClient;

        public DataAccessWrapper(
            IBackendClientFactory clients,
            IAppStateProvider appState,
            IEventBus eventBus,
            IApplicationSetup applicationSetup
        )
        {
            _clients = clients;
            _appState = appState;
            _eventBus = eventBus;
            _applicationSetup = applicationSetup;
            // Used only to record exceptions thrown by SessionPaused or AuthorizationError
            // handlers.
            _logger = LogManager.GetLogger();
            // Runs after _clients is assigned because it reads it. Create may then overwrite the
            // login and session pause/resume clients set here through its object initializer.
            InitSessionIndependentClients();
        }

        /// <summary>
        /// Raised from a thread-pool task when a wrapped request fails with one of the five mapped
        /// authorization codes, carrying the mapped reason; it is not raised for TokenIssues when
        /// the call passed announceTokenLoss false.
        /// </summary>
        public event Action<RequestCancellationReason>? AuthorizationError;
        /// <summary>
        /// Raised from a thread-pool task each time a wrapped request fails with
        /// SessionPausedException, in addition to the RequestCancelledException the caller
        /// receives.
        /// </summary>
        public event Action? SessionPaused;

        /// <summary>
        /// Call after login and before any account, directory, document, tax return, open-in-web,
        /// feature flag or cache call. Calling it again replaces every cache and scoped client with
        /// new ones for the given user.
        /// </summary>
        public void InitScopedClients(IUserInfo userInfo)
        {
            var appFolder = _applicationSetup.ApplicationFolder;

            // Both checks run before any field is assigned, so a rejected userInfo leaves the
            // previous caches and clients untouched.
            if (userInfo.UserId == null)
            {
                throw new InvalidOperationException(
                    "Cannot initialize without logged user info (userInfo.UserId == null)."
                );
            }
            if (userInfo.Firm == null)
            {
                throw new InvalidOperationException(
                    "Cannot initialize without logged user info (userInfo.Firm == null)"
                );
            }

            // Each cache is built from the application folder, the firm and the user id, so
            // switching user or firm produces different cache objects.
            _accountCache = DataCacheFactory.CreateAccountCache(
                appFolder,
                userInfo.Firm,
                userInfo.UserId.Value
            );
            _directoryCache = DataCacheFactory.CreateDirectoryCache(
                appFolder,
                userInfo.Firm,
                userInfo.UserId.Value
            );
            _documentCache = DataCacheFactory.CreateDocumentCache(
                appFolder,
                userInfo.Firm,
                userInfo.UserId.Value
            );

            // Replaces the ping client the constructor created. The three cache-backed clients
            // receive the very cache objects that GetAccountCache, GetDirectoryCache and
            // GetDocumentCache return.
            _pingServiceClient = _clients.CreatePingClient();
            _accountClient = _clients.CreateAccountClient(_accountCache);
            _directoryClient = _clients.CreateDirectoryClient(_directoryCache);
            _documentClient = _clients.CreateDocumentClient(_documentCache);
            _taxReturnClient = _clients.CreateTaxReturnClient();
            _openInWebClient = _clients.CreateOpenInWebClient();
            _featureFlagsClient = _clients.CreateFeatureFlagsClient();
        }

        /// <summary>
        /// Each GetXxxClient accessor returns this wrapper, so calls on the returned interface
        /// reach the guard and the mapping below rather than the inner client directly.
        /// </summary>
        IPingServiceClient IDataAccessWrapper.GetPingServiceClient() => GetPingServiceClient();

        async Task IPingServiceClient.Ping()
        {
            EnsurePingServiceClientInitialized();
            // The lambda is invoked only inside ExecuteClientRequest's try block, so a synchronous
            // throw from the inner client is mapped exactly like a faulted task.
            await ExecuteClientRequest(() => _pingServiceClient.Ping());
        }

        IAccountClient IDataAccessWrapper.GetAccountClient() => GetAccountsClient();

        async Task<IReadOnlyCollection<Account>> IAccountClient.GetAccounts(
            GetAccountsArgs getAccountsArgs
        )
        {
            // Throws InvalidOperationException until InitScopedClients has run, because the
            // account client is not created by the constructor.
            EnsureAccountClientInitialized();
            return await ExecuteClientRequest(() => _accountClient.GetAccounts(getAccountsArgs));
        }

        async Task<Account> IAccountClient.CreateAccount(CreateAccountArgs args)
        {
            EnsureAccountClientInitialized();
            return await ExecuteClientRequest(() => _accountClient.CreateAccount(args));
        }

        async Task<Account> IAccountClient.GetAccount(GetSingleAccountArgs getAccountArgs)
        {
            EnsureAccountClientInitialized();
            return await ExecuteClientRequest(() => _accountClient.GetAccount(getAccountArgs));
        }

        async Task IAccountClient.SendBatchClientNotificationAsync(
            SendBatchClientNotificationArgs args,
            CancellationToken cancellationToken
        )
        {
            EnsureAccountClientInitialized();
            // Passes announceTokenLoss true, the same as the default, so token problems here still
            // raise AuthorizationError.
            await ExecuteClientRequest(
                () => _accountClient.SendBatchClientNotificationAsync(args, cancellationToken),
                announceTokenLoss: true
            );
        }

        ILoginClient IDataAccessWrapper.GetLoginClient() => GetLoginClient();

        async Task<AuthenticationResult> ILoginClient.LogIn(LoginArgs loginArgs)
        {
            EnsureLoginClientInitialized();
            return await ExecuteClientRequest(() => _loginClient.LogIn(loginArgs));
        }

        /// <summary>
        /// Passes announceTokenLoss false. If deletion fails with InvalidToken, TokenNotFound or
        /// AccessTokenExpired, the caller still gets RequestCancelledException with reason
        /// TokenIssues, but AuthorizationError is not raised; WrongUserNameOrPassword and
        /// UserDeactivated still raise it.
        /// </summary>
        public async Task DeleteCurrentAuthToken()
        {
            EnsureLoginClientInitialized();
            await ExecuteClientRequest(
                () => _loginClient.DeleteCurrentAuthToken(),
                announceTokenLoss: false
            );
        }

        /// <summary>
        /// Returns the inner task directly without ExecuteClientRequest, so its failures reach the
        /// caller as the original exceptions and raise neither event.
        /// </summary>
        Task ILoginClient.DeleteAuthToken(RevokeAuthTokenArgs args)
        {
            EnsureLoginClientInitialized();
            return _loginClient.DeleteAuthToken(args);
        }

        async Task<License> ILoginClient.GetCurrentLicense()
        {
            EnsureLoginClientInitialized();
            return await ExecuteClientRequest(() => _loginClient.GetCurrentLicense());
        }

        async Task<CurrentActor> ILoginClient.GetCurrentActor()
        {
            EnsureLoginClientInitialized();
            return await ExecuteClientRequest(() => _loginClient.GetCurrentActor());
        }

        async Task<TwoFaCodeRequestResult> ILoginClient.RequestSmsCode(LoginArgs loginArgs)
        {
            EnsureLoginClientInitialized();
            return await ExecuteClientRequest(() => _loginClient.RequestSmsCode(loginArgs));
        }

        async Task<TwoFaCodeRequestResult> ILoginClient.RequestEmailCode(LoginArgs loginArgs)
        {
            EnsureLoginClientInitialized();
            return await ExecuteClientRequest(() => _loginClient.RequestEmailCode(loginArgs));
        }

        ISessionPauseResumeClient IDataAccessWrapper.GetSessionPauseResumeClient() =>
            GetSessionPauseResumeClient();

        /// <summary>
        /// If the inner call throws SessionPausedException, the caller receives
        /// RequestCancelledException with reason SessionPaused and SessionPaused handlers are
        /// started.
        /// </summary>
        async Task ISessionPauseResumeClient.CheckSessionPauseStatus()
        {
            EnsureSessionPauseResumeClientInitialized();
            await ExecuteClientRequest(() => _sessionPauseResumeClient.CheckSessionPauseStatus());
        }

        async Task ISessionPauseResumeClient.ResumeSession()
        {
            EnsureSessionPauseResumeClientInitialized();
            await ExecuteClientRequest(() => _sessionPauseResumeClient.ResumeSession());
        }

        IUpdateClient IDataAccessWrapper.GetUpdateClient() => GetUpdateClient();

        /// <summary>
        /// Both update calls await the inner client without ExecuteClientRequest, so their
        /// exceptions are not mapped and no event is raised for them.
        /// </summary>
        async Task<ReleaseInfo> IUpdateClient.GetReleaseInfo(CancellationToken cancellationToken)
        {
            EnsureUpdateClientInitialized();
            return await _updateClient.GetReleaseInfo(cancellationToken);
        }

        async Task IUpdateClient.DownloadSetupFile(string setupRelativePath, string destination)
        {
            EnsureUpdateClientInitialized();
            await _updateClient.DownloadSetupFile(setupRelativePath, destination);
        }

        IFeedbackClient IDataAccessWrapper.GetFeedbackClient() => GetFeedbackClient();

        /// <summary>
        /// The boolean result of the inner client is returned unchanged; only exceptions are
        /// mapped.
        /// </summary>
        async Task<bool> IFeedbackClient.SendFeedback(SendFeedbackArgs sendFeedbackArgs)
        {
            EnsureFeedbackClientInitialized();
            return await ExecuteClientRequest(() => _feedbackClient.SendFeedback(sendFeedbackArgs));
        }

        IDirectoryClient IDataAccessWrapper.GetDirectoryClient() => GetDirectoryClient();

        /// <summary>
        /// A null root from the inner client is returned as is and is not treated as an error here.
        /// </summary>
        async Task<Directory?> IDirectoryClient.GetRoot(long accountId)
        {
            EnsureDirectoryClientInitialized();
            return await ExecuteClientRequest(() => _directoryClient.GetRoot(accountId));
        }

        /// <summary>
        /// forceUpdate and the cancellation token are forwarded unchanged to the inner client,
        /// which was built over _directoryCache.
        /// </summary>
        async Task<List<Directory>> IDirectoryClient.GetDirectories(
            long accountId,
            long parentId,
            bool forceUpdate,
            CancellationToken cancellationToken
        )
        {
            EnsureDirectoryClientInitialized();
            return await ExecuteClientRequest(
                () => _directoryClient.GetDirectories(accountId, parentId, forceUpdate, cancellationToken)
            );
        }

        async Task<Directory> IDirectoryClient.Get(long accountId, long id, bool forceUpdate)
        {
            EnsureDirectoryClientInitialized();
            return await ExecuteClientRequest(() => _directoryClient.Get(accountId, id, forceUpdate));
        }

        async Task<Directory> IDirectoryClient.Create(
            long accountId,
            long parentId,
            string name,
            string clientAccessRight
        )
        {
            EnsureDirectoryClientInitialized();
            return await ExecuteClientRequest(
                () => _directoryClient.Create(accountId, parentId, name, clientAccessRight)
            );
        }

        /// <summary>
        /// newAccountId is nullable and passed through as given; the wrapper adds nothing beyond
        /// the guard and the exception mapping.
        /// </summary>
        async Task<MoveDirectoryResult> IDirectoryClient.Move(
            long accountId,
            long id,
            long? newAccountId,
            long newParentId
        )
        {
            EnsureDirectoryClientInitialized();
            return await ExecuteClientRequest(
                () => _directoryClient.Move(accountId, id, newAccountId, newParentId)
            );
        }

        async Task<Directory> IDirectoryClient.Rename(
            long accountId,
            long parentId,
            long id,
            string newName
        )
        {
            EnsureDirectoryClientInitialized();
            return await ExecuteClientRequest(
                () => _directoryClient.Rename(accountId, parentId, id, newName)
            );
        }

        async Task IDirectoryClient.Delete(long accountId, long id)
        {
            EnsureDirectoryClientInitialized();
            await ExecuteClientRequest(() => _directoryClient.Delete(accountId, id));
        }

        IDocumentClient IDataAccessWrapper.GetDocumentClient() => GetDocumentClient();

        async Task<List<Document>> IDocumentClient.GetDocuments(
            long accountId,
            long parentId,
            bool forceUpdate,
            CancellationToken cancellationToken
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.GetDocuments(accountId, parentId, forceUpdate, cancellationToken)
            );
        }

        /// <summary>
        /// documentIds is handed on without being enumerated here, so a lazy sequence is enumerated
        /// only by the inner client.
        /// </summary>
        async Task<List<Document>> IDocumentClient.GetDocumentsByIds(
            IEnumerable<long> documentIds
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.GetDocumentsByIds(documentIds)
            );
        }

        async Task<Document> IDocumentClient.Create(CreateDocumentArgs args)
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(() => _documentClient.Create(args));
        }

        /// <summary>
        /// notifyClient is forwarded as given alongside the creation arguments.
        /// </summary>
        async Task<List<Document>> IDocumentClient.CreateDocuments(
            CreateDocumentsArgs args,
            bool notifyClient
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(() => _documentClient.CreateDocuments(args, notifyClient));
        }

        async Task<Document> IDocumentClient.Move(
            long accountId,
            long id,
            long? newAccountId,
            long newParentId
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.Move(accountId, id, newAccountId, newParentId)
            );
        }

        async Task<Document> IDocumentClient.Rename(
            long accountId,
            long parentId,
            long id,
            string newName
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.Rename(accountId, parentId, id, newName)
            );
        }

        async Task<Document> IDocumentClient.Update(
            long accountId,
            long parentId,
            long id,
            string? newName,
            string? newDescription
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.Update(accountId, parentId, id, newName, newDescription)
            );
        }

        async Task<Document> IDocumentClient.UpdateBlob(
            long accountId,
            long parentId,
            long id,
            string blobId
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.UpdateBlob(accountId, parentId, id, blobId)
            );
        }

        /// <summary>
        /// A null document from the inner client is returned as is, and the request options pass
        /// straight through.
        /// </summary>
        async Task<Document?> IDocumentClient.GetDocument(
            long accountId,
            long parentId,
            long id,
            RequestOptions options
        )
        {
            EnsureDocumentClientInitialized();
            return await ExecuteClientRequest(
                () => _documentClient.GetDocument(accountId, parentId, id, options)
            );
        }

        /// <summary>
        /// The public document methods from here on can be called on the wrapper directly, yet they
        /// use the same guard and mapping as the explicit implementations.
        /// </summary>
        public async Task Download(
            long accountId,
            long documentId,
            string targetPath,
            string info
        )
        {
            EnsureDocumentClientInitialized();
            await ExecuteClientRequest(
                () => _documentClient.Download(accountId, documentId, targetPath, info)
            );
        }

        public async Task Delete(long accountId, long id)
        {
            EnsureDocumentClientInitialized();
            await ExecuteClientRequest(() => _documentClient.Delete(accountId, id));
        }

        /// <summary>
        /// The id collection is forwarded as given; an empty collection is not special-cased here.
        /// </summary>
        public async Task DeleteMany(long accountId, IReadOnlyCollection<long> ids)
        {
            EnsureDocumentClientInitialized();
            await ExecuteClientRequest(() => _documentClient.DeleteMany(accountId, ids));
        }

        public async Task Restore(long accountId, long id)
        {
            EnsureDocumentClientInitialized();
            await ExecuteClientRequest(() => _documentClient.Restore(accountId, id));
        }

        ITaxReturnClient IDataAccessWrapper.GetTaxReturnClient() => GetTaxReturnClient();

        /// <summary>
        /// Needs InitScopedClients, and returns the long produced by the inner client unchanged.
        /// </summary>
        async Task<long> ITaxReturnClient.CreateTaxReturn(
            long accountId,
            long documentId
        )
        {
            EnsureTaxReturnClientInitialized();
            return await ExecuteClientRequest(
                () => _taxReturnClient.CreateTaxReturn(accountId, documentId)
            );
        }

        IOpenInWebClient IDataAccessWrapper.GetOpenInWebClient() => GetOpenInWebClient();

        /// <summary>
        /// A null URL from the inner client is returned as is; only thrown exceptions are mapped.
        /// </summary>
        async Task<Uri?> IOpenInWebClient.GenerateWebActionUrl(IWebAction webAction)
        {
            EnsureOpenInWebClientInitialized();
            return await ExecuteClientRequest(() => _openInWebClient.GenerateWebActionUrl(webAction));
        }

        IFeatureFlagsClient IDataAccessWrapper.GetFeatureFlagsClient() => GetFeatureFlagsClient();

        /// <summary>
        /// Needs InitScopedClients, because the feature flag client is created only there.
        /// </summary>
        async Task<IEnumerable<FeatureFlag>> IFeatureFlagsClient.GetFeatureFlags()
        {
            EnsureFeatureFlagsClientInitialized();
            return await ExecuteClientRequest(() => _featureFlagsClient.GetFeatureFlags());
        }

        ICountryClient IDataAccessWrapper.GetCountryClient() => GetCountryClient();

        /// <summary>
        /// The country client is created in the constructor, so these calls work before anyone has
        /// logged in.
        /// </summary>
        async Task<string?> ICountryClient.GetCurrentCountryCode()
        {
            EnsureCountryClientInitialized();
            return await ExecuteClientRequest(() => _countryClient.GetCurrentCountryCode());
        }

        async Task<Country[]?> ICountryClient.GetCountries()
        {
            EnsureCountryClientInitialized();
            return await ExecuteClientRequest(() => _countryClient.GetCountries());
        }

        async Task<string?> ICountryClient.GetClusterHost(string countryIsoCode)
        {
            EnsureCountryClientInitialized();
            return await ExecuteClientRequest(() => _countryClient.GetClusterHost(countryIsoCode));
        }

        IUploadClient IDataAccessWrapper.GetUploadClient() => GetUploadClient();

        /// <summary>
        /// Upload and storage download clients are also created in the constructor, so these work
        /// without InitScopedClients; progress and cancellation pass straight through to the inner
        /// client.
        /// </summary>
        public async Task<UploadBlobResult> UploadBlob(
            string blobContentPath,
            string fileName,
            IProgress<int>? progress = null,
            CancellationToken cancellationToken = default
        )
        {
            EnsureUploadClientInitialized();
            return await ExecuteClientRequest(
                () => _uploadClient.UploadBlob(blobContentPath, fileName, progress, cancellationToken)
            );
        }

        public async Task DeleteBlob(string blobId, CancellationToken cancellationToken = default)
        {
            EnsureUploadClientInitialized();
            await ExecuteClientRequest(() => _uploadClient.DeleteBlob(blobId, cancellationToken));
        }

        public async Task<PresignedBlob> CreatePresignedBlob(
            string blobContentPath,
            string fileName,
            CancellationToken cancellationToken = default
        )
        {
            EnsureUploadClientInitialized();
            return await ExecuteClientRequest(
                () => _uploadClient.CreatePresignedBlob(blobContentPath, fileName, cancellationToken)
            );
        }

        /// <summary>
        /// Uses a PresignedBlob from CreatePresignedBlob on the same inner upload client.
        /// </summary>
        public async Task UploadBlobDirect(
            PresignedBlob presignedBlob,
            string blobContentPath,
            IProgress<int>? progress = null,
            CancellationToken cancellationToken = default
        )
        {
            EnsureUploadClientInitialized();
            await ExecuteClientRequest(
                () =>
                    _uploadClient.UploadBlobDirect(
                        presignedBlob,
                        blobContentPath,
                        progress,
                        cancellationToken
                    )
            );
        }

        public async Task<BlobStatusInfo> GetBlobStatus(
            string blobId,
            CancellationToken cancellationToken = default
        )
        {
            EnsureUploadClientInitialized();
            return await ExecuteClientRequest(
                () => _uploadClient.GetBlobStatus(blobId, cancellationToken)
            );
        }

        IStorageDownloadClient IDataAccessWrapper.GetStorageDownloadClient() =>
            GetStorageDownloadClient();

        public async Task<Uri?> ResolveStorageUrl(
            string downloadPath,
            CancellationToken cancellationToken = default
        )
        {
            EnsureStorageDownloadClientInitialized();
            return await ExecuteClientRequest(
                () => _storageDownloadClient.ResolveStorageUrl(downloadPath, cancellationToken)
            );
        }

        /// <summary>
        /// rangeFrom and rangeTo are forwarded without any checks in this method.
        /// </summary>
        public async Task<byte[]> DownloadRange(
            Uri storageUrl,
            long rangeFrom,
            long rangeTo,
            CancellationToken cancellationToken = default
        )
        {
            EnsureStorageDownloadClientInitialized();
            return await ExecuteClientRequest(
                () => _storageDownloadClient.DownloadRange(storageUrl, rangeFrom, rangeTo, cancellationToken)
            );
        }

        public async Task DownloadContent(
            Uri storageUrl,
            string destinationPath,
            CancellationToken cancellationToken = default
        )
        {
            EnsureStorageDownloadClientInitialized();
            await ExecuteClientRequest(
                () => _storageDownloadClient.DownloadContent(storageUrl, destinationPath, cancellationToken)
            );
        }

        /// <summary>
        /// Asks the factory on every call instead of caching a field, so it does not depend on
        /// InitScopedClients.
        /// </summary>
        IAccessTokenRefresher IDataAccessWrapper.GetAccessTokenRefresher() =>
            _clients.CreateAccessTokenRefresher();

        /// <summary>
        /// Throws until InitScopedClients has run; afterwards it returns the cache shared with the
        /// account client. The directory and document cache getters follow the same rule.
        /// </summary>
        public IAccountCache GetAccountCache()
        {
            return _accountCache
                ?? throw new InvalidOperationException("Account cache is not initialized.");
        }

        public IDirectoryCache GetDirectoryCache()
        {
            return _directoryCache
                ?? throw new InvalidOperationException("Directory cache is not initialized.");
        }

        public IDocumentCache GetDocumentCache()
        {
            return _documentCache
                ?? throw new InvalidOperationException("Document cache is not initialized.");
        }

        /// <summary>
        /// Builds a BackendClientFactory from the connection pieces and a wrapper over it. The
        /// object initializer runs after the constructor, so the supplied login and session
        /// pause/resume clients replace the ones InitSessionIndependentClients just created; the
        /// other session-independent clients still come from the factory.
        /// </summary>
        internal static DataAccessWrapper Create(
            IServerReachabilityReporter reachabilityReporter,
            IConnectionInfo connectionInfo,
            IApiHttpClient apiHttpClient,
            IAppStateProvider appState,
            IEventBus eventBus,
            IApplicationSetup applicationSetup,
            ILoginClient loginClient,
            ISessionPauseResumeClient sessionPauseResumeClient
        )
        {
            var backendClientFactory = new BackendClientFactory(
                reachabilityReporter,
                connectionInfo,
                apiHttpClient,
                applicationSetup
            );

            var apiClient = new DataAccessWrapper(
                backendClientFactory,
                appState,
                eventBus,
                applicationSetup
            )
            {
                _loginClient = loginClient,
                _sessionPauseResumeClient = sessionPauseResumeClient
            };

            return apiClient;
        }

        /// <summary>
        /// These accessors hand out the wrapper typed as each client interface, never the inner
        /// client, so callers use the wrapper's own methods.
        /// </summary>
        internal IPingServiceClient GetPingServiceClient() => this;

        internal IAccountClient GetAccountsClient() => this;

        internal ILoginClient GetLoginClient() => this;

        internal IUpdateClient GetUpdateClient() => this;

        internal IFeedbackClient GetFeedbackClient() => this;

        internal IDirectoryClient GetDirectoryClient() => this;

        internal IDocumentClient GetDocumentClient() => this;

        internal ITaxReturnClient GetTaxReturnClient() => this;

        internal IOpenInWebClient GetOpenInWebClient() => this;

        internal IFeatureFlagsClient GetFeatureFlagsClient() => this;

        internal ICountryClient GetCountryClient() => this;

        internal ISessionPauseResumeClient GetSessionPauseResumeClient() => this;

        internal IUploadClient GetUploadClient() => this;

        internal IStorageDownloadClient GetStorageDownloadClient() => this;

        /// <summary>
        /// Creates the eight clients that need no user. InitScopedClients later replaces only the
        /// ping client among them.
        /// </summary>
        private void InitSessionIndependentClients()
        {
            _pingServiceClient = _clients.CreatePingClient();
            _loginClient = _clients.CreateLoginClient();
            _sessionPauseResumeClient = _clients.CreateSessionPauseResumeClient();
            _updateClient = _clients.CreateUpdateClient();
            _uploadClient = _clients.CreateUploadClient();
            _storageDownloadClient = _clients.CreateStorageDownloadClient();
            _feedbackClient = _clients.CreateFeedbackClient();
            _countryClient = _clients.CreateCountryClient();
        }

        /// <summary>
        /// This non-generic form is the only one with an announceTokenLoss flag. The generic
        /// overload always uses true, so only calls without a result can suppress
        /// AuthorizationError for token issues.
        /// </summary>
        private async Task ExecuteClientRequest(
            Func<Task> requestFactory,
            bool announceTokenLoss = true
        )
        {
            try
            {
                // Creating the task inside the try block means synchronous throws and faulted
                // tasks both reach the same catch.
                var request = requestFactory.Invoke();
                await request;
            }
            catch (Exception ex)
            {
                // A replacement is thrown with the original passed as its third argument. When
                // there is no replacement, the bare throw rethrows ex with its stack trace intact;
                // for example, ServerOfflineException becomes RequestCancelledException, while an
                // unmapped exception surfaces unchanged.
                var newException = ProcessServerException(ex, announceTokenLoss);
                if (newException != null)
                {
                    throw newException;
                }
                throw;
            }
        }

        private async Task<T> ExecuteClientRequest<T>(Func<Task<T>> requestFactory)
        {
            try
            {
                var request = requestFactory.Invoke();
                return await request;
            }
            catch (Exception ex)
            {
                // Always uses announceTokenLoss true, so token issues on calls with a result
                // always raise AuthorizationError.
                var newException = ProcessServerException(ex);
                if (newException != null)
                {
                    throw newException;
                }
                throw;
            }
        }

        /// <summary>
        /// MemberNotNull tells the compiler's nullable analysis that the field is non-null once the
        /// guard returns, so the forwarding lambdas can dereference it without a warning. Every
        /// guard below follows this pattern, throwing InvalidOperationException while its field is
        /// null.
        /// </summary>
        [MemberNotNull(nameof(_pingServiceClient))]
        private void EnsurePingServiceClientInitialized()
        {
            if (_pingServiceClient == null)
            {
                throw new InvalidOperationException("Ping service client is not initialized");
            }
        }

        [MemberNotNull(nameof(_accountClient))]
        private void EnsureAccountClientInitialized()
        {
            if (_accountClient == null)
            {
                throw new InvalidOperationException("Account client is not initialized");
            }
        }

        [MemberNotNull(nameof(_directoryClient))]
        private void EnsureDirectoryClientInitialized()
        {
            if (_directoryClient == null)
            {
                throw new InvalidOperationException("Directory client is not initialized");
            }
        }

        [MemberNotNull(nameof(_documentClient))]
        private void EnsureDocumentClientInitialized()
        {
            if (_documentClient == null)
            {
                throw new InvalidOperationException("Document client is not initialized");
            }
        }

        [MemberNotNull(nameof(_taxReturnClient))]
        private void EnsureTaxReturnClientInitialized()
        {
            if (_taxReturnClient == null)
            {
                throw new InvalidOperationException("TaxReturn client is not initialized");
            }
        }

        [MemberNotNull(nameof(_openInWebClient))]
        private void EnsureOpenInWebClientInitialized()
        {
            if (_openInWebClient == null)
            {
                throw new InvalidOperationException("Open in Web client is not initialized");
            }
        }

        /// <summary>
        /// The login client is set in the constructor and may be replaced by Create, so this throws
        /// only if both left it null.
        /// </summary>
        [MemberNotNull(nameof(_loginClient))]
        private void EnsureLoginClientInitialized()
        {
            if (_loginClient == null)
            {
                throw new InvalidOperationException("Login client is not initialized");
            }
        }

        [MemberNotNull(nameof(_updateClient))]
        private void EnsureUpdateClientInitialized()
        {
            if (_updateClient == null)
            {
                throw new InvalidOperationException("Update client is not initialized");
            }
        }

        [MemberNotNull(nameof(_uploadClient))]
        private void EnsureUploadClientInitialized()
        {
            if (_uploadClient == null)
            {
                throw new InvalidOperationException("Upload client is not initialized");
            }
        }

        [MemberNotNull(nameof(_storageDownloadClient))]
        private void EnsureStorageDownloadClientInitialized()
        {
            if (_storageDownloadClient == null)
            {
                throw new InvalidOperationException("Storage download client is not initialized");
            }
        }

        [MemberNotNull(nameof(_feedbackClient))]
        private void EnsureFeedbackClientInitialized()
        {
            if (_feedbackClient == null)
            {
                throw new InvalidOperationException("Feedback client is not initialized");
            }
        }

        [MemberNotNull(nameof(_featureFlagsClient))]
        private void EnsureFeatureFlagsClientInitialized()
        {
            if (_featureFlagsClient == null)
            {
                throw new InvalidOperationException("FeatureFlags client is not initialized");
            }
        }

        [MemberNotNull(nameof(_countryClient))]
        private void EnsureCountryClientInitialized()
        {
            if (_countryClient == null)
            {
                throw new InvalidOperationException("Country client is not initialized");
            }
        }

        [MemberNotNull(nameof(_sessionPauseResumeClient))]
        private void EnsureSessionPauseResumeClientInitialized()
        {
            if (_sessionPauseResumeClient == null)
            {
                throw new InvalidOperationException("SessionPauseResume client is not initialized");
            }
        }

        /// <summary>
        /// Maps known failures to RequestCancelledException and returns null for anything else,
        /// which tells ExecuteClientRequest to rethrow the original. The checks run in order:
        /// session pause, then authorization, then empty token, then server offline.
        /// </summary>
        private Exception? ProcessServerException(Exception ex, bool announceTokenLoss = true)
        {
            if (ex is SessionPausedException pausedException)
            {
                // Handlers run on an unawaited thread-pool task, so the failing request does not
                // wait for them, and a handler exception is logged instead of replacing the mapped
                // one. The caller may therefore see the exception before any handler has run.
                Task.Run(() =>
                {
                    try
                    {
                        SessionPaused?.Invoke();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "SessionPaused event handler failed.");
                    }
                });
                // Any SessionPausedException yields a replacement, keeping its message and passing
                // the paused exception as the third argument.
                return new RequestCancelledException(
                    pausedException.Message,
                    RequestCancellationReason.SessionPaused,
                    pausedException
                );
            }

            if (ex is AuthorizationException authException)
            {
                // Only these five codes are mapped. Any other AuthorizationException skips the
                // whole block, reaches the final return null, and is rethrown unchanged.
                if (
                    authException.AuthErrorCode == AuthorizationErrorCodes.WrongUserNameOrPassword
                    || authException.AuthErrorCode == AuthorizationErrorCodes.InvalidToken
                    || authException.AuthErrorCode == AuthorizationErrorCodes.TokenNotFound
                    || authException.AuthErrorCode == AuthorizationErrorCodes.AccessTokenExpired
                    || authException.AuthErrorCode == AuthorizationErrorCodes.UserDeactivated
                )
                {
                    // InvalidToken, TokenNotFound and AccessTokenExpired all become TokenIssues;
                    // for example, an expired access token yields reason TokenIssues, while a
                    // wrong password yields InvalidCredentials.
                    var reason = authException.AuthErrorCode switch
                    {
                        AuthorizationErrorCodes.WrongUserNameOrPassword =>
                            RequestCancellationReason.InvalidCredentials,

                        AuthorizationErrorCodes.UserDeactivated =>
                            RequestCancellationReason.UserDeactivated,

                        AuthorizationErrorCodes.InvalidToken or AuthorizationErrorCodes.TokenNotFound =>
                            RequestCancellationReason.TokenIssues,

                        AuthorizationErrorCodes.AccessTokenExpired =>
                            RequestCancellationReason.TokenIssues,

                        _ => RequestCancellationReason.Unknown
                    };

                    // Example: DeleteCurrentAuthToken fails with TokenNotFound while
                    // announceTokenLoss is false, so the reason is TokenIssues and no event is
                    // raised. With UserDeactivated the reason is UserDeactivated, and the event
                    // fires whatever the flag says.
                    if (announceTokenLoss || reason != RequestCancellationReason.TokenIssues)
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                AuthorizationError?.Invoke(reason);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e, "AuthorizationError event handler failed.");
                            }
                        });
                    }

                    // The replacement is returned whether or not the event was raised. Its message
                    // comes from GetDisplayMessage on the authorization exception rather than from
                    // Message.
                    return new RequestCancelledException(
                        authException.GetDisplayMessage(),
                        reason,
                        authException
                    );
                }
            }
            else if (ex is EmptyTokenWhenAuthRequiredException)
            {
                // Treated as a cancellation only when the app state already reports LoggedOut,
                // giving reason ExpiredRequest. In any other auth state, null is returned and the
                // original exception is rethrown.
                if (_appState.CurrentState.AuthInfo.State == AuthState.LoggedOut)
                {
                    return new RequestCancelledException(
                        $"Cancelled due to logged out",
                        RequestCancellationReason.ExpiredRequest,
                        ex
                    );
                }
            }
            else if (ex is ServerOfflineException serverOfflineException)
            {
                // Every ServerOfflineException is mapped, keeping its message, with reason
                // ServerOffline.
                return new RequestCancelledException(
                    serverOfflineException.Message,
                    RequestCancellationReason.ServerOffline,
                    serverOfflineException
                );
            }

            // Reached for every exception type not handled above, for authorization codes outside
            // the five, and for empty-token failures while not logged out.
            return null;
        }
    }
}
