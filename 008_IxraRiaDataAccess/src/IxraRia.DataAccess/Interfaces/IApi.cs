/*
 * Internal contract for the server API, extending IApiBase. Its calls are grouped by area: tax
 * returns, login and session, accounts, directories, documents and blob storage, feedback, web
 * actions, two-factor codes, feature flags and country lookup. It returns response DTOs rather
 * than domain entities; for accounts, AccountConverters maps the Account inside these responses
 * into the core entity.
 */
using IxraRia.DataAccess.Api;
using IxraRia.DataAccess.Api.Accounts;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Api.Countries;
using IxraRia.DataAccess.Api.Directories;
using IxraRia.DataAccess.Api.Documents;
using IxraRia.DataAccess.Api.Login;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.WebActions;
using IxraRia.DataAccess.Api.TaxReturns;

namespace IxraRia.DataAccess.Interfaces;

internal interface IApi : IApiBase
{
	// TaxReturn
	Task<TaxReturnCreateResponse> CreateTaxReturn(long accountId, long documentId);

	// Login
	Task<LoginResponse> SignIn(LoginArgs loginArgs);

	Task DeleteCurrentAuthToken();

	Task DeleteAuthToken(string firmSubDomain, string firmHost, string accessToken);

	/// <summary>
	/// There are two RefreshToken overloads. This one takes the firm sub-domain, host, token id and
	/// refresh token; the other takes a path and a request string.
	/// </summary>
	Task<LoginResponse> RefreshToken(string firmSubDomain, string firmHost, string authTokenId, string refreshToken);

	Task<LicenseResponse> GetLicense();

	Task CheckSessionPauseStatus();

	Task ResumeSession();

	Task<LoginResponse> RefreshToken(string refreshTokenPath, string request);

	Task<CurrentActorResponse> GetCurrentActor();

	// Account
	Task<AccountsGetResponse> GetAccounts(GetAccountsArgs getAccountsArgs);

	Task<AccountsCreateResponse> CreateAccount(CreateAccountArgs createAccountArgs);

	Task<SingleAccountGetResponse> GetAccount(long accountId);

	Task SendBatchClientNotificationAsync(SendBatchClientNotificationArgs args, CancellationToken cancellationToken);

	// Directory
	Task<CreateDirectoryResponse> CreateDirectory(long accountId, long parentId, string name, string clientAccessRight);

	Task<GetDirectoriesResponse> GetClientRootDirectory(long accountId);

	/// <summary>
	/// Returns one page chosen by pageSize and pageNum, so a directory with more children than
	/// pageSize takes several calls.
	/// </summary>
	Task<GetDirectoriesResponse> GetDirectories(long accountId, long parentId, int pageSize, int pageNum,
		CancellationToken cancellationToken = default);

	Task<GetDirectoriesResponse> GetDirectoriesByIds(long accountId, IEnumerable<long> directoryIds);

	// Document
	Task<GetDocumentsResponse> CreateDocument(long accountId, CreateDocumentsRequest createDocumentsRequest);

	/// <summary>
	/// Paged the same way as GetDirectories; DocumentListing.PageSize sets 500 as a document
	/// listing page size.
	/// </summary>
	Task<GetDocumentsResponseV3> GetDocuments(long accountId, long parentId, int pageSize, int pageNum, CancellationToken cancellationToken = default);

	Task DownloadDocument(long accountId, long documentId, string destinationPath, CancellationToken cancellationToken = default);

	Task<Response> UploadBlob(string blobContentPath, string fileName, string blobMd5 = null, IProgress<int> progress = default,
		CancellationToken cancellationToken = default);

	Task DeleteBlob(string blobId, CancellationToken cancellationToken = default);

	/// <summary>
	/// CreateBlobV3 describes a file by name, content type, base64 checksum and byte size, without
	/// its content. UploadBlobDirect takes a direct upload URL, headers and the local file path to
	/// send it.
	/// </summary>
	Task<CreateBlobResponseV3> CreateBlobV3(string fileName, string contentType, string checksumBase64,
		long byteSize, CancellationToken cancellationToken = default);

	Task<GetBlobResponseV3> GetBlobV3(string signedBlobId, CancellationToken cancellationToken = default);

	Task UploadBlobDirect(string directUploadUrl, IReadOnlyDictionary<string, string> directUploadHeaders,
		string blobContentPath, IProgress<int> progressHandler = default, CancellationToken cancellationToken = default);

	/// <summary>
	/// ResolveStorageUrl turns a download path into a Uri of the kind that DownloadStorageRange and
	/// DownloadStorageContent take.
	/// </summary>
	Task<Uri> ResolveStorageUrl(string downloadPath, CancellationToken cancellationToken = default);

	Task<byte[]> DownloadStorageRange(Uri storageUrl, long rangeFrom, long rangeTo, CancellationToken cancellationToken = default);

	Task DownloadStorageContent(Uri storageUrl, string destinationPath, CancellationToken cancellationToken = default);

	Task<DocumentDtoV1> UpdateDocument(long accountId, long id, UpdateDocumentRequest.Args args);

	Task SendFeedback(SendFeedbackArgs sendFeedbackArgs);

	/// <summary>
	/// Single delete and restore return an ApiResponse, while BatchDeleteDocuments returns no
	/// result.
	/// </summary>
	Task<ApiResponse> DeleteDocument(long accountId, long documentId);

	Task BatchDeleteDocuments(long accountId, IReadOnlyCollection<long> documentIds);

	Task<ApiResponse> RestoreDocument(long accountId, long documentId);

	/// <summary>
	/// In both move calls newAccountId is nullable, while newParentId is always given.
	/// </summary>
	Task<MoveNodeRequest.MoveNodeResponse> MoveDirectory(long accountId, long id, long? newAccountId, long newParentId);
	Task<MoveNodeRequest.MoveNodeResponse> MoveDocument(long accountId, long id, long? newAccountId, long newParentId);

	Task DeleteDirectory(long accountId, long id);

	/// <summary>
	/// Unlike RenameDocument, renaming a directory takes no account id and returns no response.
	/// </summary>
	Task RenameDirectory(long id, string newName);

	Task<RenameDocumentResponse> RenameDocument(long accountId, long id, string newName);

	/// <summary>
	/// A single document comes back in the same V3 response type as a lookup by several ids.
	/// </summary>
	Task<GetDocumentsResponseV3> GetDocument(long id);

	Task<GetDocumentsResponseV3> GetDocumentsByIds(IEnumerable<long> documentIds);

	Task<Uri> GetPreAuthenticatedWebActionUrl(IWebAction webAction);

	Task<RequestCodeResponse> RequestSmsCode(LoginArgs loginArgs);

	Task<RequestCodeResponse> RequestEmailCode(LoginArgs loginArgs);

	Task<FeatureFlagsResponse> GetFirmFeatureFlags();

	Task<GeoInfoCountryResponse> GetGeoInfoCountry();

	Task<CountriesResponse> GetCountries();

	Task<ClusterByCountryResponse> GetClusterHostByCountry(string countryIsoCode);
}
