/*
 * Implements the client side of the backend's JSON HTTP API. It builds URLs from two mutable host
 * descriptions: a firm host for most endpoints and an authentication host for sign-in, 2FA codes
 * and country lookups. Ordinary calls go through Get/Put/Post/Patch/Delete into
 * ExecuteRequestInternal, which sends via the injected client and maps error replies to typed
 * exceptions in CheckErrors. Uploads, downloads, storage access and feedback build a short-lived
 * HttpClient per call with their own timeout. Every path property reads the current host when
 * used, so SetDomainClusterHost or SetAuthClusterHost redirects all later calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using IxraRia.Common.Diagnostics.Metrics;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Tools;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.DataAccess.Api;
using IxraRia.DataAccess.Api.Accounts;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.Api.Contacts;
using IxraRia.DataAccess.Api.Countries;
using IxraRia.DataAccess.Api.Directories;
using IxraRia.DataAccess.Api.Documents;
using IxraRia.DataAccess.Api.Login;
using IxraRia.DataAccess.Api.OpenInWeb;
using IxraRia.DataAccess.Api.SubDomain;
using IxraRia.DataAccess.Api.TaxReturns;
using IxraRia.DataAccess.ErrorResponses;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Extensions;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;
using IxraRia.DataAccess.Tools;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.WebActions;
using Url = IxraRia.DataAccess.Api.APIBase.Url;

namespace IxraRia.DataAccess.Api
{
    /// <summary>
    /// Marks the string literals in this class as not for localization, since they are URL parts,
    /// header names and log text. The explicit IApi members in the preserved region forward to the
    /// methods further down. Request types such as V3GetDirectoriesRequest and MoveNodeRequest
    /// receive this instance as a constructor argument.
    /// </summary>
    [Localizable(false)]
    internal class Api : IApi, IApiBase
    {
        /// <summary>
        /// Staging host pair: the authorization host is the plain host with an 'app.' prefix, which
        /// is the same prefix SetAuthClusterHost adds.
        /// </summary>
        protected const string StagingAuthorizationHost = "app.staging.lannetec.dev";
        protected const string StagingHost = "staging.lannetec.dev";

        /// <summary>
        /// Production host pair returned by GetDefaultApiHost and GetDefaultAuthHost when the
        /// constructor gets no explicit URL. The same 'app.' prefix relation holds here.
        /// </summary>
        protected const string ProdHostAuthorizationHost = "app.lannetec.com";
        protected const string ProdHost = "lannetec.com";
        /// <summary>
        /// Non-standard HTTP status that CheckErrors maps to SessionPausedException right after the
        /// success codes, before any body inspection.
        /// </summary>
        private const int SessionPausedCode = 440;
        private const string ApiPath = "api";
        private const string DefaultScheme = "https";
        private const int UploadBufSize = 102400;
        /// <summary>
        /// ExecuteRequestInternal falls back to this threshold when elapsedWarningDuration is null.
        /// Slower requests are logged as warnings but still complete normally.
        /// </summary>
        private static readonly TimeSpan DefaultElapsedWarningTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Upper bound, in characters, for failed response bodies written to the trace log.
        /// StripResponseContent cuts longer bodies to this length.
        /// </summary>
        private static readonly int MaxLogResponseContentLength = 1024;

        /// <summary>
        /// One multipart field for the error-report upload. Text fields are kept as UTF-8 bytes and
        /// decoded again in UploadFeedbackData. Attachments keep their raw bytes plus a file name.
        /// </summary>
        private class FeedbackData
        {
            public FeedbackData(string formName, string content)
            {
                FormName = formName;
                // Text is stored as bytes so both field kinds share the Content property.
                // UploadFeedbackData turns the bytes back into a string with the same encoding.
                Content = Encoding.UTF8.GetBytes(content);
                IsAttachment = false;
            }

            /// <summary>
            /// isAttachment decides how UploadFeedbackData sends the field. When true, the bytes
            /// become an octet-stream file part named by ItemName. When false, the bytes are
            /// decoded as text.
            /// </summary>
            public FeedbackData(string formName, string itemName, byte[] content, bool isAttachment = false)
            {
                FormName = formName;
                ItemName = itemName;
                Content = content;
                IsAttachment = isAttachment;
            }

            public string FormName { get; }
            public string ItemName { get; }
            public byte[] Content { get; }

            public bool IsAttachment { get; }
        }

        private readonly ILogger _logger;
        private readonly IConnectionInfo _connectionInfo;
        private readonly IServerReachabilityReporter _reachabilityReporter;
        /// <summary>
        /// Sender used only by ExecuteRequestInternal. The upload, download, storage and feedback
        /// methods each build their own HttpClient instead.
        /// </summary>
        private readonly IApiHttpClient _apiHttpClient;
        /// <summary>
        /// Read from IConnectionInfo once, in the constructor. Every request sends the value
        /// present at construction unless a call passes a non-empty custom agent.
        /// </summary>
        private readonly string _userAgent;
        /// <summary>
        /// Target for authentication endpoints such as sign-in, 2FA codes and countries.
        /// SetAuthClusterHost rewrites its host in place.
        /// </summary>
        private Url _authHostUrl;
        /// <summary>
        /// Target for firm endpoints. SetDomainClusterHost and ClearDomainClusterHost rewrite its
        /// subdomain and host in place, and each BaseUrl-based path property reads it at call time.
        /// </summary>
        private Url _baseUrl;

        /// <summary>
        /// Relative path that UploadFeedbackData appends to BaseUrl for the error-report form.
        /// </summary>
        private string ErrorReportPath { get; } = "/v1/error_report/";

        /// <summary>
        /// baseUrl and baseAuthUrl override the production defaults, and only their scheme, host
        /// and port are used. The two Url fields are configured before the dependency fields are
        /// assigned; ConfigureBaseUrl and ConfigureAuthUrl do not read those fields.
        /// </summary>
        internal Api(IConnectionInfo connectionInfo, IServerReachabilityReporter reachabilityReporter, IApiHttpClient apiHttpClient, Uri? baseUrl, Uri? baseAuthUrl)
        {
            _logger = LogManager.GetLogger();
            ConfigureBaseUrl(baseUrl);
            ConfigureAuthUrl(baseAuthUrl);
            _connectionInfo = connectionInfo;
            _reachabilityReporter = reachabilityReporter;
            _apiHttpClient = apiHttpClient;
            _userAgent = connectionInfo.UserAgent;
        }

        /// <summary>
        /// Full form of the firm URL. Most endpoint paths are BaseUrl plus a versioned suffix such
        /// as '/v1/clients'.
        /// </summary>
        public string BaseUrl => _baseUrl.Full;

        /// <summary>
        /// Full form of the authentication URL. The sign-in, SMS/email code and country paths are
        /// built on it.
        /// </summary>
        public string AuthHostUrl => _authHostUrl.Full;

        /// <summary>
        /// Exposes _baseUrl.Root, the same base that GetUrl and DownloadDocumentPath build on.
        /// </summary>
        internal string DomainLink => _baseUrl.Root;

        /// <summary>
        /// Builds full url from <paramref name="endpoint"/>
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public string GetUrl(string endpoint)
        {
            // Trailing Path.DirectorySeparatorChar characters are trimmed from Root, and endpoint
            // is appended exactly as given, so endpoint must supply its own leading separator. The
            // trimmed character depends on the operating system.
            return _baseUrl.Root.TrimEnd(Path.DirectorySeparatorChar) + endpoint;
        }

        /// <summary>
        /// Uses to set host for APIs commands that have <see cref="EndPoint.Auth"/> in the url.
        /// Command example:<br/> 
        /// "/api/v1/authentication_tokens"
        /// </summary>
        /// <param name="host"></param>
        public void SetAuthClusterHost(string host)
        {
            // Only the host changes; protocol, port and path keep their values. For example, host
            // 'example.com' makes the auth host 'app.example.com', and SignInPath and the other
            // AuthHostUrl paths use it on their next read.
            _authHostUrl.Host = "app." + host;
        }

        /// <summary>
        /// Uses to set host for APIs commands that don't have any <see cref="EndPoint.Auth"/> in the url.
        /// Command examples:<br/> 
        /// "/api/v1/firm", <br/> 
        /// "/api/v1/accounts/"
        /// </summary>
        /// <param name="subDomain"></param>
        /// <param name="host"></param>
        public void SetDomainClusterHost(string subDomain, string host)
        {
            // Subdomain and host are set separately on the same Url object. BaseUrl and every path
            // built from it pick up the new values on their next read.
            _baseUrl.SubDomain = subDomain;
            _baseUrl.Host = host;
        }

        public void ClearDomainClusterHost()
        {
            // Both parts become empty strings rather than the constructor defaults. What Full and
            // Root produce afterwards is decided by Url.
            _baseUrl.SubDomain = string.Empty;
            _baseUrl.Host = string.Empty;
        }

        /// <summary>
        /// Process XTTP:GET requests
        /// </summary>
        public async Task<ApiResponse> Get(string path, bool authRequired = false, TimeSpan? timeOut = null, CancellationToken cancellationToken = default)
        {
            // Each wrapper forwards its HTTP method to ExecuteRequestInternal, so all of them
            // share header setup, timeout, logging and CheckErrors. A returned response therefore
            // always has status 200, 201, 202 or 204; any other status reaches the caller as an
            // exception.
            return await ExecuteRequestInternal(HttpMethod.Get, path, authRequired: authRequired, timeOut: timeOut, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Process XTTP:PUT requests
        /// </summary>
        public async Task<ApiResponse> Put(string path, string data, bool authRequired = false, TimeSpan? timeOut = null, CancellationToken cancellationToken = default)
        {
            // data is sent as a UTF-8 application/json body.
            return await ExecuteRequestInternal(HttpMethod.Put, path, data: data, authRequired: authRequired, timeOut: timeOut, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Process XTTP:POST requests
        /// </summary>
        public async Task<ApiResponse> Post(string path, string? data, bool authRequired = false, TimeSpan? timeOut = null, CancellationToken cancellationToken = default)
        {
            // data may be null, in which case the request carries no body at all.
            // ExecuteRequestInternal sets Content only for non-null data.
            return await ExecuteRequestInternal(HttpMethod.Post, path, data: data, authRequired: authRequired, timeOut: timeOut, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Overload for calls that need a different User-Agent, and it always requires a bearer
        /// token. An empty customAgentHeader falls back to the default agent.
        /// </summary>
        public async Task<ApiResponse> Post(string path, string data, string? customAgentHeader, TimeSpan? timeOut = null, CancellationToken cancellationToken = default)
        {
            return await ExecuteRequestInternal(HttpMethod.Post, path, data: data, authRequired: true, customAgentHeader: customAgentHeader, timeOut: timeOut, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Process XTTP:PATCH requests
        /// </summary>
        public async Task<ApiResponse> Patch(string path, string data, bool authRequired = false, TimeSpan? timeOut = null, CancellationToken cancellationToken = default)
        {
            return await ExecuteRequestInternal(HttpMethod.Patch, path, data: data, authRequired: authRequired, timeOut: timeOut, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Process XTTP:DELETE requests
        /// </summary>
        public async Task<ApiResponse> Delete(string path, bool authRequired = false, TimeSpan? timeOut = null, CancellationToken cancellationToken = default)
        {
            return await ExecuteRequestInternal(HttpMethod.Delete, path, authRequired: authRequired, timeOut: timeOut, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// The default hosts are always the production ones; nothing here selects the staging
        /// constants.
        /// </summary>
        private static string GetDefaultApiHost()
        {
            return ProdHost;
        }

        private static string GetDefaultAuthHost()
        {
            return ProdHostAuthorizationHost;
        }

        /// <summary>
        /// Returns true when any cf-mitigated header value equals 'challenge', ignoring case.
        /// CheckErrors reaches this check only for statuses outside its success list, and treats a
        /// match like a 429.
        /// </summary>
        private static bool IsEdgeChallenge(ApiResponse apiResponse)
        {
            // Cloudflare bot protection. HTTP 200 - JavaScript challenge, HTTP 429 - managed challenge or rate limiting.
            // A call is not retried automatically.
            return apiResponse.Headers.TryGetValues("cf-mitigated", out var values) &&
                   values.Any(m => string.Equals(m, "challenge", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Recognises the three sign-in endpoints by method and path suffix, so CheckErrors can
        /// give 406 and 429 a sign-in-specific meaning. Only POST qualifies.
        /// </summary>
        private static bool IsSignInRequest(ApiResponse apiResponse)
        {
            if (apiResponse.Method != HttpMethod.Post) return false;

            // For an absolute URL only the path is compared, so a query string does not affect the
            // suffix test. A URL that cannot be parsed as absolute is compared as the raw string.
            var absolutePath = Uri.TryCreate(apiResponse.Url, UriKind.Absolute, out var uri)
                ? uri.AbsolutePath
                : apiResponse.Url;

            // The suffix checks ignore case and host, so the rule holds for any cluster host.
            return absolutePath.EndsWith("/v1/authentication_tokens", StringComparison.OrdinalIgnoreCase)
                || absolutePath.EndsWith("/v1/user/sms_auth", StringComparison.OrdinalIgnoreCase)
                || absolutePath.EndsWith("/v1/user/email_auth", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works out the retry delay from three sources, checked in a fixed order: Retry-After as a
        /// number of seconds, Retry-After as an HTTP date, then the ratelimit-reset header. Returns
        /// null when none of them is present or parsable.
        /// </summary>
        private static TimeSpan? ReadRetryAfter(ApiResponse apiResponse)
        {
            var retryAfter = apiResponse.Headers.RetryAfter;

            if (retryAfter?.Delta != null)
            {
                return retryAfter.Delta.Value;
            }

            if (retryAfter?.Date != null)
            {
                // A date already in the past would give a negative span, so NotNegative clamps it
                // to zero.
                return NotNegative(retryAfter.Date.Value - DateTimeOffset.UtcNow);
            }

            // RFC-draft RateLimit headers
            if (apiResponse.Headers.TryGetValues("ratelimit-reset", out var resetValues) &&
                long.TryParse(resetValues.FirstOrDefault(), out var reset))
            {
                // Values above 100,000,000 are read as a Unix time in seconds and turned into the
                // time remaining, clamped at zero. Smaller values are read as a count of seconds,
                // so 30 gives 30 seconds. Only the first header value is parsed, and an unparsable
                // value leads to null.
                return reset > 100_000_000
                    ? NotNegative(DateTimeOffset.FromUnixTimeSeconds(reset) - DateTimeOffset.UtcNow)
                    : TimeSpan.FromSeconds(reset);
            }

            return null;
        }

        /// <summary>
        /// Returns the span unchanged if it is positive, otherwise TimeSpan.Zero.
        /// </summary>
        private static TimeSpan NotNegative(TimeSpan wait) => wait > TimeSpan.Zero ? wait : TimeSpan.Zero;

        /// <summary>
        /// Central send path for all JSON calls. It logs the start, builds headers and the optional
        /// bearer token, and arms a timeout linked to the caller's token. It then sends, reads the
        /// body, logs the timing, runs the endpoint-specific checks and finally CheckErrors.
        /// Failures are sorted into caller cancellation (rethrown), timeouts
        /// (ServerRequestException with 504) and everything else (checked for socket errors).
        /// </summary>
        private async Task<ApiResponse> ExecuteRequestInternal(
            HttpMethod method, string requestUrl, string? data = null, bool authRequired = false, TimeSpan? timeOut = null,
            TimeSpan? elapsedWarningDuration = null, string customAgentHeader = null, string accessToken = null, CancellationToken cancellationToken = default)
        {
            // A 32-digit hex id without dashes ('N' format) is sent as X-RequestId and tags every
            // trace line for this request.
            var requestId = Guid.NewGuid().ToString("N");
            // The body is logged only when one is present, which keeps GET and DELETE traces
            // short.
            if (string.IsNullOrEmpty(data))
            {
                _logger.Trace("Request started", requestId, method, requestUrl, authRequired);
            }
            else
            {
                _logger.Trace("Request started", requestId, method, requestUrl, authRequired, data);
            }

            var stopwatch = new Stopwatch();
            // Disposing the message at the end of the method also disposes any StringContent
            // attached below.
            using var requestMessage = new HttpRequestMessage(method, requestUrl);
            try
            {
                requestMessage.Headers.Add("X-RequestId", requestId);

                // customAgentHeader replaces the stored agent whenever it is non-empty. ParseAdd
                // expects a well-formed product string.
                requestMessage.Headers.UserAgent.ParseAdd(
                    string.IsNullOrEmpty(customAgentHeader) ? _userAgent : customAgentHeader);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                requestMessage.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                requestMessage.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

                // When the connection settings carry a delay value, it is sent verbatim as a DELAY
                // header.
                if (!string.IsNullOrEmpty(_connectionInfo.RequestHeaderDelay))
                {
                    // Developer built-in header
                    requestMessage.Headers.Add("DELAY", _connectionInfo.RequestHeaderDelay);
                }

                // Without authRequired, no Authorization header is sent, even when a token is
                // stored.
                if (authRequired)
                {
                    // An explicit accessToken, as passed by DeleteAuthToken for another firm,
                    // takes priority over the stored authorization info.
                    var bearerToken = accessToken ?? _connectionInfo.GetAuthorizationInfo()?.AccessToken.Token;

                    // A missing token fails before anything is sent. The stopwatch never starts in
                    // that case, so the finally block records no metric.
                    if (bearerToken is null)
                    {
                        _logger.Trace("Request failed", requestId, "Access token is empty");
                        throw new EmptyTokenWhenAuthRequiredException(requestUrl);
                    }

                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                }

                // The timeout countdown starts here, before the send, and covers both SendAsync
                // and the body read because the linked token is passed to both. timeOut overrides
                // the connection's RequestTimeout for this call only.
                using var timeout = new CancellationTokenSource(timeOut ?? _connectionInfo.RequestTimeout);
                // Linking lets either the caller or the timeout cancel the request. The catch
                // filters below tell the two apart by checking the caller's own token.
                using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

                // Null data means no Content at all, while an empty string still produces an empty
                // JSON body.
                if (data != null)
                {
                    requestMessage.Content = new System.Net.Http.StringContent(data, Encoding.UTF8, "application/json");
                }

                // Timing starts just before the send and stops after the body is read, so the
                // warning and the metric cover the network time plus reading the body.
                stopwatch.Start();

                var response = await _apiHttpClient.SendAsync(requestMessage, requestCancellation.Token);
                // Any response counts as the server being reachable, including one with an error
                // status.
                _reachabilityReporter.ReportResponseReceived();

                var responseContent = await response.Content.ReadAsStringAsync(requestCancellation.Token);

                var currentElapsedWarningDuration = elapsedWarningDuration ?? DefaultElapsedWarningTimeout;
                stopwatch.Stop();

                // With the default of 5 seconds, a call that takes 6.2 s logs a warning naming the
                // URL. The response is still processed normally.
                if (stopwatch.Elapsed > currentElapsedWarningDuration)
                {
                    _logger.Warn(
                        $"Long request {stopwatch.Elapsed.TotalMilliseconds} ms elapsed > {currentElapsedWarningDuration.TotalMilliseconds} ms: req:{requestUrl}");
                }

                // Successful bodies are logged by length only. Failed bodies are logged with their
                // text cut to MaxLogResponseContentLength.
                if (response.IsSuccessStatusCode)
                {
                    _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode, responseContent.Length);
                }
                else
                {
                    _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode, responseContent.Length,
                        StripResponseContent(responseContent, MaxLogResponseContentLength));
                }

                // The request data, method and request id travel with the response, so the error
                // mapping and AuthorizationFailureContext can report them.
                var apiResponse = new ApiResponse(response, responseContent, response.Headers, response.StatusCode, requestUrl, data, method, requestId);

                // These endpoint-specific checks run before CheckErrors, which would otherwise
                // throw its generic exceptions first. The URL must equal the current SmsAuthPath
                // or EmailAuthPath exactly, so a URL built from an earlier host value does not
                // match.
                if (method == HttpMethod.Post && (requestUrl == SmsAuthPath || requestUrl == EmailAuthPath))
                    CheckRequestCodeErrors(apiResponse);
                // Account creation works the same way: a duplicate-name reply becomes
                // AccountExistsException before the generic mapping runs.
                if (method == HttpMethod.Post && requestUrl == AccountsPath)
                    CheckAccountErrors(apiResponse);

                // Throws for every status other than 200, 201, 202 and 204, so the return below
                // only ever sees those four codes.
                CheckErrors(apiResponse);

                return apiResponse;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancellation — rethrow unchanged so cooperative cancellation works.
                throw;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation the caller did not request is treated as a timeout. It is reported
                // as no response and rethrown as a ServerRequestException carrying 504.
                _logger.Trace("Request timeout", requestId, stopwatch.Elapsed);
                _reachabilityReporter.ReportNoResponse(ex);
                throw new ServerRequestException("HttpClient request timed out.", HttpStatusCode.GatewayTimeout, requestUrl, ex);
            }
            catch (Exception ex)
            {
                // All other exceptions pass through here, including the typed exceptions thrown by
                // CheckErrors. Socket-level failures become ServerOfflineException; everything
                // else is rethrown unchanged.
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                ThrowIfServerUnreachable(ex);
                throw;
            }
            finally
            {
                // A metric is added only when timing actually started, so failures before the send
                // are not counted as backend time.
                if (stopwatch.ElapsedTicks > 0)
                    OperationMetricScope.AddBackendRequestToCurrent(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Converts a failure with a socket exception anywhere in its inner-exception chain into
        /// ServerOfflineException. For all other failures it returns silently and leaves the caller
        /// to rethrow.
        /// </summary>
        private void ThrowIfServerUnreachable(Exception exception)
        {
            var isTransportFailure = ServerOfflineException.HasSocketExceptionInChain(exception);

            if (!isTransportFailure)
                return;

            // Transport failure signal goes in before the throw.
            _reachabilityReporter.ReportNoResponse(exception);

            throw new ServerOfflineException(exception);
        }

        /// <summary>
        /// Used by the methods that build their own HttpClient for uploads, downloads and storage
        /// URL resolution. When no token is stored, the client sends no Authorization header and
        /// only a warning is logged; the server's reply then decides the outcome.
        /// </summary>
        private void AddAuthorizationToken(HttpClient client)
        {
            var token = _connectionInfo.GetAuthorizationInfo()?.AccessToken;

            if (token is not null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
            }
            else
            {
                _logger.Warn("Empty access token");
            }
        }

        /// <summary>
        /// MemberNotNull tells the compiler that _baseUrl is set after this call, which satisfies
        /// non-nullable field rules in the constructor. Given a URI, its scheme, host and port are
        /// copied and the path is always replaced by 'api'. Without one, https on port 443 with the
        /// production host is used.
        /// </summary>
        [MemberNotNull(nameof(_baseUrl))]
        private void ConfigureBaseUrl(Uri? baseUrl)
        {
            if (baseUrl != null)
            {
                _baseUrl = new Url
                {
                    Protocol = baseUrl.Scheme,
                    Host = baseUrl.Host,
                    Port = baseUrl.Port,
                    Path = ApiPath
                };
            }
            else
            {
                _baseUrl = new Url
                {
                    Protocol = DefaultScheme,
                    Host = GetDefaultApiHost(),
                    Port = 443, // default for SSL
                    Path = ApiPath
                };
            }
        }

        /// <summary>
        /// Same copy rules as ConfigureBaseUrl, with the production authorization host as the
        /// default.
        /// </summary>
        [MemberNotNull(nameof(_authHostUrl))]
        private void ConfigureAuthUrl(Uri? baseAuthUrl = null)
        {
            if (baseAuthUrl != null)
            {
                _authHostUrl = new Url
                {
                    Protocol = baseAuthUrl.Scheme,
                    Host = baseAuthUrl.Host,
                    Port = baseAuthUrl.Port,
                    Path = ApiPath
                };
            }
            else
            {
                _authHostUrl = new Url
                {
                    Protocol = DefaultScheme,
                    Host = GetDefaultAuthHost(),
                    Port = 443, // default for SSL
                    Path = ApiPath
                };
            }
        }

        /// <summary>
        /// Bundles the method name, URL, status, request id and the current authorization info for
        /// AuthorizationException. The authorization info is read at the moment of the failure.
        /// </summary>
        private AuthorizationFailureContext CreateAuthorizationFailureContext(ApiResponse apiResponse) =>
            new (apiResponse.Method.Method, apiResponse.Url, apiResponse.Code, apiResponse.RequestId, _connectionInfo.GetAuthorizationInfo());

        /// <summary>
        /// Maps a response to either a normal return or a typed exception. Only 200, 201, 202 and
        /// 204 return; every other status, including other 2xx codes, ends in an exception chosen
        /// by status, request kind and parsed JSON body. Specific cases are checked before general
        /// ones: session pause, 401 details, sign-in 406 and 429, rate limits, 403, 400, 402, JSON
        /// bodies, and finally a generic ServerRequestException.
        /// </summary>
        private void CheckErrors(ApiResponse apiResponse)
        {
            string? errorMessage;
            var response = apiResponse.Response;
            var httpStatusCode = apiResponse.Code;

            // The switch has only a default branch, so all of the logic below runs for every
            // status.
            switch (httpStatusCode)
            {
                default:
                {
                    if (httpStatusCode == HttpStatusCode.NoContent
                        || httpStatusCode == HttpStatusCode.Created
                        || httpStatusCode == HttpStatusCode.OK
                        || httpStatusCode == HttpStatusCode.Accepted
                       ) return;

                    // 440 is tested before the body is looked at, so it never reaches the 401 or
                    // JSON handling.
                    if (httpStatusCode == (HttpStatusCode)SessionPausedCode)
                    {
                        throw new SessionPausedException(response, "Session paused");
                    }

                    // True only when the Content-Type media type is exactly application/json.
                    var isJson = ContentTypeIsJson(apiResponse.ResponseMessage);

                    // A 401 is examined in detail only when its body is non-empty JSON. Otherwise
                    // it skips the rest and ends in the generic 'Request failed' exception at the
                    // bottom.
                    if (httpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (isJson == true && !string.IsNullOrEmpty(response))
                        {
                            // If the body does not parse, or parses without a reason, control
                            // falls to the AuthorizationException with code Unknown after this
                            // block.
                            if (BaseJsonServerObject<UnauthorizedError.Response>.TryParse(response, out var errorResponse))
                            {
                                if (!string.IsNullOrEmpty(errorResponse?.Error?.General?.Reason))
                                {
                                    var errorCode = UnauthorizedError.GetErrorCode(errorResponse.Error);
                                    switch (errorCode)
                                    {
                                        // Both 2FA prompts become TwoFaRequiredException. The
                                        // app-code error selects TwoFaType.App and the email-code
                                        // error selects TwoFaType.Email. The response's SMS flag,
                                        // firm id and firm mail are passed along.
                                        case AuthorizationErrorCodes.TwoFaNeedCode:
                                        case AuthorizationErrorCodes.TwoFaNeedEmailCode:
                                            var type = errorCode == AuthorizationErrorCodes.TwoFaNeedCode ? TwoFaType.App : TwoFaType.Email;
                                            throw new TwoFaRequiredException(type, errorResponse.IsSms2FAEnabled, errorResponse.FirmId, errorResponse.FirmMail);
                                        // The body is parsed a second time as a firm list. If that
                                        // yields firms, MultipleFirmsException carries their id
                                        // and name pairs plus the server message, or the reason
                                        // when there is no message. Otherwise the break leads to
                                        // the Unknown AuthorizationException below.
                                        case AuthorizationErrorCodes.ExternalAuthMultipleFirms:
                                            if (BaseJsonServerObject<MultipleFirmsError>.TryParse(response, out var multipleFirmsResponse) &&
                                                multipleFirmsResponse.Firms is not null)
                                            {
                                                var firms = multipleFirmsResponse.Firms
                                                    .Select(f => new FirmInfo(f.Id, f.Name))
                                                    .ToList();
                                                throw new MultipleFirmsException(errorResponse.Error.General.Message ?? errorResponse.Error.General.Reason, firms);
                                            }
                                            break;
                                        // Any other recognised reason becomes an
                                        // AuthorizationException with that code and reason.
                                        default:
                                            throw new AuthorizationException(response, errorCode, errorResponse.Error.General.Reason, null, CreateAuthorizationFailureContext(apiResponse));
                                    }
                                }
                            }

                            // Catch-all for JSON 401 bodies that did not lead to a more specific
                            // exception.
                            throw new AuthorizationException(response, AuthorizationErrorCodes.Unknown, null, null, CreateAuthorizationFailureContext(apiResponse));
                        }
                    }
                    else
                    {
                        // A 406 on a sign-in endpoint whose body names the client-version-blocked
                        // code becomes an AuthorizationException with ClientVersionBlocked. Any
                        // other 406 continues to the checks below.
                        if (httpStatusCode == HttpStatusCode.NotAcceptable
                            && IsSignInRequest(apiResponse)
                            && !string.IsNullOrEmpty(response)
                            && BaseJsonServerObject<UnauthorizedError.Response>.TryParse(response, out var signInErrorResponse)
                            && !string.IsNullOrEmpty(signInErrorResponse.Error?.General?.Reason)
                            && UnauthorizedError.GetErrorCode(signInErrorResponse.Error) == AuthorizationErrorCodes.ClientVersionBlocked)
                        {
                            throw new AuthorizationException(response, AuthorizationErrorCodes.ClientVersionBlocked,
                                signInErrorResponse.Error.General.Reason, null, CreateAuthorizationFailureContext(apiResponse));
                        }

                        // This must stay before the generic 429 check, because on the sign-in
                        // endpoints a 429 is mapped to TooManyLoginAttempts instead of
                        // RateLimitedException.
                        if (httpStatusCode == HttpStatusCode.TooManyRequests && IsSignInRequest(apiResponse))
                        {
                            throw new AuthorizationException(response, AuthorizationErrorCodes.TooManyLoginAttempts, null, null, CreateAuthorizationFailureContext(apiResponse));
                        }

                        // Other 429 replies and edge-challenge replies become RateLimitedException
                        // carrying the wait from ReadRetryAfter, which may be null.
                        if (httpStatusCode == HttpStatusCode.TooManyRequests || IsEdgeChallenge(apiResponse))
                        {
                            throw new RateLimitedException(response, ReadRetryAfter(apiResponse));
                        }

                        // Every 403 yields the same fixed message, whatever the body says.
                        if (httpStatusCode == HttpStatusCode.Forbidden)
                        {
                            throw new ForbiddenException("Your user permissions don't allow you to perform this action");
                        }

                        // A 400 body is tried against two shapes in order. A general error with
                        // reason 'blocked_to_move' becomes BlockedToMoveException; otherwise a
                        // body with an authorization reason becomes AuthorizationException. A 400
                        // that matches neither falls through to the generic exception at the end.
                        if (httpStatusCode == HttpStatusCode.BadRequest)
                        {
                            if (response is not null)
                            {
                                // checking is known type error
                                if (BaseJsonServerObject<GeneralErrorResponse>.TryParse(response, out var generalErrorResponse))
                                {
                                    if (generalErrorResponse.Errors.General.Reason == "blocked_to_move")
                                    {
                                        throw new BlockedToMoveException("Item was blocked to move '" + generalErrorResponse.Errors.General.Message + "'.");
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(response)
                                && BaseJsonServerObject<UnauthorizedError.Response>.TryParse(response, out var errorResponse))
                            {
                                if (!string.IsNullOrEmpty(errorResponse?.Error?.General?.Reason))
                                {
                                    var errorCode = UnauthorizedError.GetErrorCode(errorResponse.Error);
                                    throw new AuthorizationException(response, errorCode, errorResponse.Error.General.Reason, null, CreateAuthorizationFailureContext(apiResponse));
                                }
                            }
                        }
                        else if (httpStatusCode == HttpStatusCode.PaymentRequired)
                        {
                            // entire firm deactivated
                            throw new AuthorizationException(response, AuthorizationErrorCodes.UserDeactivated, null, null, CreateAuthorizationFailureContext(apiResponse));
                        }
                        else if (isJson == true && response is not null)
                        {
                            //response message parse and resend knownException for
                            if (response.Length > 0 && isJson == true)
                            {
                                // Fallback text, kept only if the parsing below produces nothing
                                // better.
                                errorMessage = "Server error";

                                try
                                {
                                    // A 422 body is matched against known validation shapes in
                                    // this order, and the first match throws its dedicated
                                    // exception. WrongChecksumException needs both a successful
                                    // parse and the mismatch flag.
                                    if (httpStatusCode.IsUnprocessableEntity())
                                    {
                                        if (BaseJsonServerObject<ChecksumValidationError.Response>.TryParse(response, out var checksumResponse) && checksumResponse.IsChecksumMismatch)
                                            throw new WrongChecksumException(response);

                                        if (FolderExistsValidationError.IsMatched(response))
                                            throw new FolderAlreadyExistException(GetErrorMessage(response));

                                        if (FailToUpdateDeletedError.IsMatched(response))
                                            throw new EntityWasDeletedException(response);

                                        if (UnableToMoveDeletedDocumentValidationError.IsMatched(response))
                                            throw new EntityWasDeletedException(response);

                                        if (BlankDirectoryValidationError.IsMatched(response))
                                            throw new DeletedParentException(response);

                                        if (SignatureRequestBlocksEditError.IsMatched(response))
                                            throw new DocumentSignatureLockedException(GetErrorMessage(response));

                                        if (EntityValidationError.IsMatched(response))
                                            throw new EntityValidationException(GetErrorMessage(response));

                                        // Webview2 sign in
                                        if (BaseJsonServerObject<UnauthorizedError.Response>.TryParse(response, out var errorResponse) && errorResponse.Error != null)
                                        {
                                            // Only InvalidToken becomes AuthorizationException
                                            // here. Other authorization codes in a 422 body
                                            // continue to the generic message.
                                            AuthorizationErrorCodes errorCode = UnauthorizedError.GetErrorCode(errorResponse.Error);
                                            if (errorCode == AuthorizationErrorCodes.InvalidToken)
                                            {
                                                throw new AuthorizationException(response, errorCode, errorResponse.Error.General.Reason, null, CreateAuthorizationFailureContext(apiResponse));
                                            }
                                        }
                                    }

                                    // JSON errors that matched nothing above are logged with the
                                    // URL, the body and the request data that was sent.
                                    if (!string.IsNullOrEmpty(response))
                                    {
                                        _logger.Warn("Error response", apiResponse.Url, response, apiResponse.Data);
                                    }

                                    // GetErrorMessage catches its own exceptions, so this step
                                    // yields at least the raw body.
                                    errorMessage = GetErrorMessage(response);
                                }
                                catch (ServerRequestException)
                                {
                                    // A ServerRequestException raised anywhere in the block above
                                    // is absorbed here, and the body is re-read as a plain error
                                    // list joined with ', '. If that also fails with
                                    // ServerRequestException, the body is read as grouped general
                                    // errors, with validation errors joined by '; '. A failure in
                                    // that last attempt propagates out of CheckErrors.
                                    try
                                    {
                                        var errorResponse = BaseJsonServerObject<ServerError.ErrorListResponse>.FromJson(response);
                                        errorMessage = Environment.NewLine + string.Join(", ", errorResponse.Errors);
                                    }
                                    catch (ServerRequestException)
                                    {
                                        var errorResponse = BaseJsonServerObject<ServerError.MultipleGeneralErrorsResponse>.FromJson(response);
                                        var errors = errorResponse.Errors.GetAllGeneralErrorMessages();
                                        errorMessage = Environment.NewLine + string.Join(", ", errors);

                                        // Validation lines are appended only when the grouped form
                                        // has a validation section.
                                        if (errorResponse.Errors.Validation != null)
                                        {
                                            errorMessage +=
                                                Environment.NewLine + string.Join("; ",
                                                    errorResponse.Errors.GetValidationErrors());
                                        }
                                    }
                                }

                                // Every non-empty JSON error body that gets this far ends here,
                                // with 'Request failed: ' followed by the best message found, for
                                // example 'Request failed: Name is too long'.
                                throw new ServerRequestException("Request failed: " + errorMessage, httpStatusCode, apiResponse.Url);
                            }
                        }
                    }

                    // Generic end point: 5xx statuses are logged as errors and all others as
                    // warnings, then a ServerRequestException without detail is thrown. Non-JSON
                    // bodies, empty bodies and unmatched 400 or 401 replies all arrive here.
                    if (httpStatusCode.IsServerError())
                    {
                        _logger.Error("Api request failed", httpStatusCode, apiResponse.Url, response);
                    }
                    else
                    {
                        _logger.Warn("Api request failed", httpStatusCode, apiResponse.Url, response);
                    }

                    throw new ServerRequestException("Request failed", httpStatusCode, apiResponse.Url);
                }
            }
        }

        /// <summary>
        /// Extracts readable text from a JSON error body. It tries the general-error shape first:
        /// the message, then any non-empty validation lines on a new line. Otherwise it reads the
        /// name-errors shape through its ToString. If the result is empty, or any exception occurs,
        /// the raw body is returned, so callers always get a string.
        /// </summary>
        private string GetErrorMessage(string response)
        {
            string errorMessage;
            try
            {
                string message;

                if (BaseJsonServerObject<ServerError.Response>.TryParse(response, out var generalError))
                {
                    message = generalError.Errors.General.Message;

                    if (generalError.Errors.Validation != null)
                    {
                        var errors = generalError.Errors.GetValidationErrors().Where(e => !string.IsNullOrEmpty(e));
                        // For example, message 'Invalid' with validation entries 'a', '' and 'b'
                        // gives 'Invalid', then a newline, then 'a; b'.
                        message += Environment.NewLine + string.Join("; ", errors);
                    }
                }
                else
                {
                    var nameErrors = BaseJsonServerObject<ServerError.NameErrorsResponse>.FromJson(response);
                    message = nameErrors.ToString();
                }

                errorMessage = !string.IsNullOrEmpty(message) ? message : response;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to retrieve server error message.");
                errorMessage = response;
            }

            return errorMessage;
        }

        /// <summary>
        /// Only the media type is compared, so 'application/json; charset=utf-8' counts as JSON
        /// while 'application/problem+json' does not. A null message, content or header gives false
        /// because null is not equal to the literal.
        /// </summary>
        private bool? ContentTypeIsJson(HttpResponseMessage? headers)
        {
            bool? result;

            try
            {
                string? mediaType = headers?.Content?.Headers?.ContentType?.MediaType;
                result = mediaType == "application/json";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to determine content type.");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Logging method to strip the content of the response body if it becomes to long.
        /// This is mostly needed for downloading responses with base 64 contents etc.
        /// </summary>
        /// <param name="responseContent"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        private string StripResponseContent(string responseContent, int maxLength)
        {
            // For example, a 2,000-character body with maxLength 1024 is logged as its first 1024
            // characters followed by '<...>'. Shorter bodies are returned whole.
            if (responseContent.Length > maxLength)
            {
                return responseContent.Substring(0, maxLength) + "<...>";
            }
            else
                return responseContent;
        }

        public Url Url => _baseUrl;

        #region preserved IApi interface code

        /// <summary>
        /// Each explicit IApi member awaits the method of the same name, so interface callers and
        /// internal callers share one implementation.
        /// </summary>
        async Task<AccountsCreateResponse?> IApi.CreateAccount(CreateAccountArgs createAccountArgs) => await CreateAccount(createAccountArgs);
        async Task<IxraRia.DataAccess.Api.Directories.CreateDirectoryResponse?> IApi.CreateDirectory(long accountId, long parentId, string name, string clientAccessRight) => await CreateDirectory(accountId, parentId, name, clientAccessRight);
        async Task<GetDocumentsResponse?> IApi.CreateDocument(long accountId, CreateDocumentsRequest request) => await CreateDocument(accountId, request);
        async Task<SingleAccountGetResponse?> IApi.GetAccount(long accountId) => await GetAccount(accountId);
        async Task<AccountsGetResponse?> IApi.GetAccounts(GetAccountsArgs getAccountsArgs) => await GetAccounts(getAccountsArgs);
        async Task IApi.SendBatchClientNotificationAsync(SendBatchClientNotificationArgs args, CancellationToken cancellationToken) => await SendBatchClientNotificationAsync(args, cancellationToken);
        async Task<GetDirectoriesResponse?> IApi.GetClientRootDirectory(long accountId) => await GetClientRootDirectory(accountId);
        async Task<Login.CurrentActorResponse?> IApi.GetCurrentActor() => await GetCurrentActor();
        async Task<GetDirectoriesResponse?> IApi.GetDirectories(long accountId, long parentId, int pageSize, int pageNum, CancellationToken cancellationToken) => await GetDirectories(accountId, parentId, pageSize, pageNum, cancellationToken);
        async Task<GetDocumentsResponseV3?> IApi.GetDocuments(long accountId, long parentId, int pageSize, int pageNum, CancellationToken cancellationToken) => await GetDocuments(accountId, parentId, pageSize, pageNum, cancellationToken);
        async Task<GetDocumentsResponseV3?> IApi.GetDocumentsByIds(IEnumerable<long> documentIds) => await GetDocumentsByIds(documentIds);
        async Task<LicenseResponse?> IApi.GetLicense() => await GetLicense();
        /// <summary>
        /// The two strings are passed in order to RefreshToken(authTokenId, refreshToken), so the
        /// first becomes the token id and the second the refresh token.
        /// </summary>
        async Task<LoginResponse?> IApi.RefreshToken(string refreshTokenPath, string request) => await RefreshToken(refreshTokenPath, request);
        async Task<LoginResponse?> IApi.SignIn(LoginArgs loginArgs) => await SignIn(loginArgs);
        async Task IApi.DeleteCurrentAuthToken() => await DeleteCurrentAuthToken();
        async Task IApi.DeleteAuthToken(string firmSubDomain, string firmHost, string accessToken) => await DeleteAuthToken(firmSubDomain, firmHost, accessToken);
        async Task<LoginResponse?> IApi.RefreshToken(string firmSubDomain, string firmHost, string authTokenId, string refreshToken) => await RefreshToken(firmSubDomain, firmHost, authTokenId, refreshToken);
        async Task IApi.ResumeSession() => await ResumeSession();
        /// <summary>
        /// Returns SendFeedback's task directly instead of awaiting it; awaiting callers see the
        /// same exceptions either way.
        /// </summary>
        Task IApi.SendFeedback(SendFeedbackArgs sendFeedbackArgs) => SendFeedback(sendFeedbackArgs);
        async Task<Uri?> IApi.GetPreAuthenticatedWebActionUrl(IWebAction webAction) => await GetPreAuthenticatedWebActionUrl(webAction);
        async Task<RequestCodeResponse?> IApi.RequestSmsCode(LoginArgs loginArgs) => await RequestSmsCode(loginArgs);
        async Task<RequestCodeResponse?> IApi.RequestEmailCode(LoginArgs loginArgs) => await RequestEmailCode(loginArgs);
        async Task<GetDirectoriesResponse?> IApi.GetDirectoriesByIds(long accountId, IEnumerable<long> directoryIds) => await GetDirectoriesByIds(accountId, directoryIds);
        async Task<TaxReturnCreateResponse?> IApi.CreateTaxReturn(long accountId, long documentId) => await CreateTaxReturn(accountId, documentId);
        async Task<FeatureFlagsResponse?> IApi.GetFirmFeatureFlags() => await GetFirmFeatureFlags();
        #endregion



        #region LanneTec/Api/Blob
        /// <summary>
        /// v1 blob endpoint. The trailing slash lets DeleteBlob append the signed id directly.
        /// </summary>
        private string BlobsUrl => BaseUrl + "/v1/blobs/";

        /// <summary>
        /// Posts a local file to the v1 blob endpoint as multipart data and parses the JSON reply.
        /// A supplied MD5 string is normalised and sent as the verify_checksum query parameter;
        /// without one, no checksum parameter is added.
        /// </summary>
        public async Task<Response> UploadBlob(string blobContentPath, string fileName, string? blobMd5 = null, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        {
            // md5 checking: from checksum delete all "-", and convert to lowercase.
            string? blobMd5Formatted = blobMd5?.Replace("-", string.Empty).ToLower();

            // For example, input 'AB-CD-12' becomes 'abcd12' before AddUrlParameter adds it. A
            // null MD5 keeps the bare BlobsUrl.
            string url = blobMd5Formatted is null ? BlobsUrl : BlobsUrl.AddUrlParameter("verify_checksum", blobMd5Formatted);

            var result = await Upload(blobContentPath, fileName, url, progress, cancellationToken);

            // Upload has already thrown for any non-success status, so only a successful body is
            // parsed here.
            return BaseJsonServerObject<Response>.FromJson(result);
        }

        /// <summary>
        /// Deletes the blob by its signed id with a bearer token. Error statuses surface as
        /// exceptions from the shared request path.
        /// </summary>
        public async Task DeleteBlob(string signedBlobId, CancellationToken cancellationToken = default)
        {
            var response = await Delete(BlobsUrl + signedBlobId, true, cancellationToken: cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Streams a file to requestUrl as a single multipart field named 'file', using its own
        /// HttpClient with the upload timeout, and returns the response body. The file is opened
        /// with Read and Delete sharing, so other processes may read or delete it during the
        /// upload. Progress goes to progressHandler, or to a discarded Progress&lt;int&gt; when
        /// none is given.
        /// </summary>
        private async Task<string> Upload(string blobContentPath, string fileName, string requestUrl, IProgress<int>? progressHandler = null, CancellationToken cancellationToken = default)
        {
            var requestId = Guid.NewGuid().ToString("N");
            _logger.Trace("Request started", requestId, "POST", requestUrl, "StreamContent: '" + blobContentPath + "'");
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // A new client per upload applies UploadTimeout to this call only, and its handler
                // is created with decompression on.
                using var client = new HttpClient(LanneTecHttpHandler.Create(decompress: true));
                client.Timeout = _connectionInfo.UploadTimeout;
                // The Authorization header comes from the stored token. Without one, the upload is
                // sent with no bearer header and only a warning is logged.
                AddAuthorizationToken(client);
                client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);
                client.DefaultRequestHeaders.Add("X-RequestId", requestId);

                using var multipartFormDataContent = new MultipartFormDataContent();

                var fileInfo = new FileInfo(blobContentPath);
                // The length is read from FileInfo before the stream opens and is given to
                // ProgressableStreamContent as the total for progress.
                var totalSize = fileInfo.Length;

                await using var fileStream = new FileStream(blobContentPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                var streamContent = new ProgressableStreamContent(fileStream, 4096, totalSize, progressHandler ?? new Progress<int>());

                // The MIME type is chosen from the file name, not from the file's content.
                var mimeType = MimeTypes.ResolveByFileName(fileName);

                streamContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                // The file name is percent-encoded, so 'My File.pdf' is sent as 'My%20File.pdf'.
                multipartFormDataContent.Add(streamContent, "file", Uri.EscapeDataString(fileName));

                var response = await client.PostAsync(requestUrl, multipartFormDataContent, cancellationToken);
                _reachabilityReporter.ReportResponseReceived();

                var result = await response.Content.ReadAsStringAsync(cancellationToken);

                _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode, result);

                // No CheckErrors mapping happens here, unlike in ExecuteRequestInternal. Any
                // non-success status becomes a plain ServerRequestException.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warn("Failed to upload.", response.StatusCode, result, blobContentPath, requestUrl);
                    throw new ServerRequestException("Upload failed", response.StatusCode, requestUrl);
                }

                return result;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancellation — rethrow unchanged so cooperative cancellation works.
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Cancellation the caller did not request is treated as a timeout. It is reported
                // as no response and converted to a ServerRequestException carrying 504.
                _logger.Trace("Request timeout", requestId, stopwatch.Elapsed);
                _reachabilityReporter.ReportNoResponse(ex);
                // HttpClient.Timeout is a hard safety net; our own timeout is enforced via UploadTimeout above.
                throw new ServerRequestException("HttpClient request timed out.", HttpStatusCode.GatewayTimeout, requestUrl, ex);
            }
            catch (ServerRequestException ex)
            {
                // A ServerRequestException from the status check is rethrown untouched and skips
                // the socket check.
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                ThrowIfServerUnreachable(ex);
                throw;
            }
            finally
            {
                // Elapsed time is recorded even when the upload fails.
                OperationMetricScope.AddBackendRequestToCurrent(stopwatch.Elapsed);
            }
        }
        #endregion



        #region LanneTec.Api/BlobV3

        /// <summary>
        /// v3 blob endpoint shared by CreateBlobV3 and GetBlobV3.
        /// </summary>
        private string BlobsUrlV3 => BaseUrl + "/v3/blobs/";

        /// <summary>
        /// Registers blob metadata without sending any bytes. The anonymous object's property names
        /// become the JSON field names, subject to ToJson's naming rules.
        /// </summary>
        public async Task<CreateBlobResponseV3?> CreateBlobV3(string fileName, string contentType, string checksumBase64, long byteSize, CancellationToken cancellationToken = default)
        {
            var payload = new { fileName, contentType, checksumBase64, byteSize };
            var result = await Post(BlobsUrlV3, payload.ToJson(), authRequired: true, cancellationToken: cancellationToken);

            return BaseJsonServerObject<CreateBlobResponseV3>.FromJson(result.Response);
        }

        /// <summary>
        /// Fetches blob metadata by signed id with a bearer token.
        /// </summary>
        public async Task<GetBlobResponseV3?> GetBlobV3(string signedBlobId, CancellationToken cancellationToken = default)
        {
            var result = await Get($"{BlobsUrlV3}{signedBlobId}", authRequired: true, cancellationToken: cancellationToken);
            return BaseJsonServerObject<GetBlobResponseV3>.FromJson(result.Response);
        }

        /// <summary>
        /// PUTs a file to an external upload URL using headers supplied by the caller. The request
        /// carries only the User-Agent plus those headers, with no bearer token and no X-RequestId.
        /// Nothing is reported to the reachability reporter here.
        /// </summary>
        public async Task UploadBlobDirect(
            string directUploadUrl,
            IReadOnlyDictionary<string, string?> directUploadHeaders,
            string blobContentPath,
            IProgress<int>? progressHandler = null,
            CancellationToken cancellationToken = default)
        {
            var requestId = Guid.NewGuid().ToString("N");
            _logger.Trace("Request started", requestId, "PUT", directUploadUrl, "StreamContent: '" + blobContentPath + "'");
            var stopwatch = Stopwatch.StartNew();

            try
            {
                using var client = new HttpClient(LanneTecHttpHandler.Create(decompress: true));
                client.Timeout = _connectionInfo.UploadTimeout;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);

                var fileInfo = new FileInfo(blobContentPath);
                var totalSize = fileInfo.Length;

                await using var fileStream = new FileStream(blobContentPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                var streamContent = new ProgressableStreamContent(fileStream, 4096, totalSize, progressHandler ?? new Progress<int>());

                using var request = new HttpRequestMessage(HttpMethod.Put, directUploadUrl);
                // Each header is tried on the request first. Names that belong on the content,
                // such as Content-Type or Content-MD5, are rejected there and added to the content
                // headers instead. A header rejected by both is dropped without notice.
                foreach (var (name, value) in directUploadHeaders)
                {
                    if (!request.Headers.TryAddWithoutValidation(name, value))
                    {
                        streamContent.Headers.TryAddWithoutValidation(name, value);
                    }
                }

                request.Content = streamContent;

                var response = await client.SendAsync(request, cancellationToken);
                _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode);

                // Any non-success status becomes a ServerRequestException titled 'Direct upload
                // failed'.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warn("Failed to upload blob to storage.", response.StatusCode, blobContentPath, directUploadUrl);
                    throw new ServerRequestException("Direct upload failed", response.StatusCode, directUploadUrl);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancellation — rethrow unchanged so cooperative cancellation works.
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Cancellation the caller did not request is turned into a ServerRequestException
                // carrying 504, without a reachability report.
                _logger.Trace("Request timeout", requestId, stopwatch.Elapsed);
                throw new ServerRequestException("HttpClient request timed out.", HttpStatusCode.GatewayTimeout, directUploadUrl, ex);
            }
            catch (ServerRequestException ex)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                // Socket failures become ServerOfflineException through the static helper on that
                // exception type, not through ThrowIfServerUnreachable.
                ServerOfflineException.ThrowIfSocketExceptionInChain(ex);
                throw;
            }
            finally
            {
                OperationMetricScope.AddBackendRequestToCurrent(stopwatch.Elapsed);
            }
        }
        #endregion



        #region LanneTec.Api/Contacts

        /// <summary>
        /// Fetches the firm's contacts with a bearer token and parses the reply.
        /// </summary>
        internal async Task<GetContactsResponse?> GetContacts(bool lowPriority = false)
        {
            var path = $"{BaseUrl}/v1/firm/contacts";
            var result = await Get(path, authRequired: true);
            return BaseJsonServerObject<GetContactsResponse>.FromJson(result.Response);
        }
        #endregion



        #region LanneTec.Api/Countries
        /// <summary>
        /// The country and cluster endpoints live on the authentication host, not the firm host,
        /// and are called without a bearer token.
        /// </summary>
        private string GeoInfoCountryPath => AuthHostUrl + "/v1/geo_info/country";
        private string CountriesPath => AuthHostUrl + "/v3/countries";
        private string ClusterHostByCountryPath => AuthHostUrl + "/v1/cluster_by_country";

        public async Task<GeoInfoCountryResponse?> GetGeoInfoCountry()
        {
            var result = await Get(GeoInfoCountryPath);
            return BaseJsonServerObject<GeoInfoCountryResponse>.FromJson(result.Response);
        }

        public async Task<CountriesResponse?> GetCountries()
        {
            // Requests countries sorted by popularity ascending; the '+' stands for a space in the
            // query.
            var path = CountriesPath + "?q[s][]=popularity+asc";
            var result = await Get(path);
            return BaseJsonServerObject<CountriesResponse>.FromJson(result.Response);
        }

        public async Task<ClusterByCountryResponse?> GetClusterHostByCountry(string countryIsoCode)
        {
            // The ISO code is escaped as a data string before it is placed in the path.
            var path = $"{ClusterHostByCountryPath}/{Uri.EscapeDataString(countryIsoCode)}";
            var result = await Get(path);
            return BaseJsonServerObject<ClusterByCountryResponse>.FromJson(result.Response);
        }
        #endregion




        #region LanneTec.Api/Directories

        /// <summary>
        /// Delegates the directory listing to V3GetDirectoriesRequest, which receives this
        /// instance.
        /// </summary>
        public async Task<GetDirectoriesResponse?> GetDirectories(V3GetDirectoriesRequest.Args args)
        {
            return await new V3GetDirectoriesRequest(this, args).Run();
        }

        /// <summary>
        /// Moves one directory by wrapping its id in a one-element array. newAccountId is passed as
        /// TargetClientId and may be null.
        /// </summary>
        public Task<MoveNodeRequest.MoveNodeResponse?> MoveDirectory(long accountId, long id, long? newAccountId, long newParentId)
        {
            return new MoveNodeRequest(accountId, new MoveNodeRequest.Args { DirectoryIds = new[] { id }, TargetClientId = newAccountId, TargetDirectoryId = newParentId }, this).Run();
        }

        /// <summary>
        /// Builds a v3 query with one q[id_in][] entry per id, plus the policy and linked-organizer
        /// includes. The HttpUtility collection percent-encodes the brackets and repeats the key
        /// for each value, so ids 5 and 7 give two id_in pairs. An empty id list sends only the
        /// includes.
        /// </summary>
        public async Task<GetDirectoriesResponse?> GetDirectoriesByIds(long accountId, IEnumerable<long> directoryIds)
        {
            var directoriesUrlV3 = $"{BaseUrl}/v3/firm/clients/{accountId}/directories";

            var nvc = HttpUtility.ParseQueryString(string.Empty);

            foreach (var id in directoryIds)
            {
                nvc.Add("q[id_in][]", id.ToString());
            }

            nvc.Add("includes[]", "policy");
            nvc.Add("includes[]", "linked_with_organizers");

            var query = "?" + nvc.ToString();
            var result = await Get(directoriesUrlV3 + query, authRequired: true);
            return BaseJsonServerObject<GetDirectoriesResponse>.FromJson(result.Response);
        }

        /// <summary>
        /// PATCHes only file_name, wrapped in a 'directory' object.
        /// </summary>
        public async Task RenameDirectory(long id, string newName)
        {
            var url = $"{BaseUrl}/v1/directories/{id}";
            var payload = new
            {
                directory = new { file_name = newName }
            };

            var response = await Patch(url, payload.ToJson(), true);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Deletes by client id and directory id. Error statuses arrive as exceptions from the
        /// shared request path.
        /// </summary>
        public async Task DeleteDirectory(long accountId, long id)
        {
            var url = $"{BaseUrl}/v1/clients/{accountId}/directories/{id}";
            var response = await Delete(url, true);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Lists only a client's top-level directories via q[parent_id_null]=true. The includes
        /// keys are written pre-encoded, with %5B%5D standing for '[]'.
        /// </summary>
        internal async Task<GetDirectoriesResponse?> GetClientRootDirectory(long accountId)
        {
            var path = $"{BaseUrl}/v3/firm/clients/{accountId}/directories?q[parent_id_null]=true&" +
                        $"includes%5B%5D=policy&includes%5B%5D=linked_with_organizers";
            var result = await Get(path, true);

            return BaseJsonServerObject<GetDirectoriesResponse>.FromJson(result.Response);
        }


        /// <summary>
        /// Returns one page of child directories sorted by id ascending, which keeps a fixed order
        /// across pages. pageSize and pageNum are sent as per and page.
        /// </summary>
        internal async Task<GetDirectoriesResponse?> GetDirectories(long accountId, long parentId, int pageSize, int pageNum, CancellationToken cancellationToken = default)
        {
            var path = $"{BaseUrl}/v3/firm/clients/{accountId}/directories?per={pageSize}&page={pageNum}&q%5Bparent_id_eq%5D={parentId}&" +
                        $"q%5Bs%5D%5B%5D=id+asc&includes%5B%5D=policy&includes%5B%5D=linked_with_organizers";
            var result = await Get(path, true, cancellationToken: cancellationToken);

            return BaseJsonServerObject<GetDirectoriesResponse>.FromJson(result.Response);
        }

        /// <summary>
        /// Creates a directory under parentId. The body comes from CreateDirectoryRequest.New, and
        /// the reply includes linked organizers.
        /// </summary>
        internal async Task<CreateDirectoryResponse?> CreateDirectory(long accountId, long parentId, string name, string clientAccessRight)
        {
            var path = $"{BaseUrl}/v3/firm/clients/{accountId}/directories?includes%5B%5D=linked_with_organizers";
            var req = CreateDirectoryRequest.New(parentId, name, clientAccessRight).ToJson();
            var result = await Post(path, req, true);

            return BaseJsonServerObject<CreateDirectoryResponse>.FromJson(result.Response);
        }
        #endregion





        #region LanneTec/Api/Documents
        /// <summary>
        /// The doubled braces survive interpolation as the literal placeholders {0} and {1}, which
        /// DownloadDocument fills with string.Format. For example, account 12 and document 34 give
        /// a path ending in 'app/clients/12/docs/downloads/34'.
        /// </summary>
        private string DownloadDocumentPath => $"{_baseUrl.Root}app/clients/{{0}}/docs/downloads/{{1}}";
        private string ClientsPath => $"{BaseUrl}/v1/clients/";
        private string DocumentsBatchCreateSubPath => "/documents/batch_create";
        private string ClientsPathV3 => $"{BaseUrl}/v3/firm/clients/";
        private string DocumentsPathV3 => $"{BaseUrl}/v3/firm/documents";

        /// <summary>
        /// Eighteen related fields requested with every v3 document query.
        /// AppendDocumentsRequestIncludes sends each one as a separate includes[] value.
        /// </summary>
        private static readonly string[] DocumentsRequestIncludes =
        [
            "bills",
            "blob_changed_at",
            "checksum",
            "creator",
            "datev_document",
            "download_path",
            "is_pending_payment",
            "pending_payment",
            "policy",
            "signature_request",
            "signer_type",
            "signer_email",
            "signer_name",
            "signer_avatar_sm_path",
            "signer_order",
            "tags",
            "tax_return",
            "voider",
        ];

        /// <summary>
        /// Batch-creates documents for a client. The URL is ClientsPath, then the account id, then
        /// the batch suffix, so account 12 gives '{BaseUrl}/v1/clients/12/documents/batch_create'.
        /// The whole response is written to the debug log before parsing.
        /// </summary>
        public async Task<GetDocumentsResponse?> CreateDocument(long accountId, CreateDocumentsRequest request)
        {
            var json = request.ToJson();
            var result = await Post(ClientsPath + accountId + DocumentsBatchCreateSubPath, json, true);

            _logger.DebugCallerName(result);
            return BaseJsonServerObject<GetDocumentsResponse>.FromJson(result.Response);
        }
        #endregion



        #region LanneTec.Api V3.GetDocumentsRequest

        /// <summary>
        /// Returns one page of documents in a directory, sorted by id ascending and with all
        /// standard includes. The HttpUtility collection URL-encodes the query when it is
        /// interpolated.
        /// </summary>
        public async Task<GetDocumentsResponseV3?> GetDocuments(long accountId, long parentId, int pageSize, int pageNum, CancellationToken cancellationToken = default)
        {
            var queryParams = HttpUtility.ParseQueryString(string.Empty);

            queryParams.Add("q[doc_dir_id_eq]", parentId.ToString());
            queryParams.Add("q[s][]", "id asc");
            queryParams.Add("per", pageSize.ToString());
            queryParams.Add("page", pageNum.ToString());

            AppendDocumentsRequestIncludes(queryParams);

            var url = $"{ClientsPathV3}{accountId}/documents?{queryParams}";
            var result = await Get(url, true, cancellationToken: cancellationToken);

            return BaseJsonServerObject<GetDocumentsResponseV3>.FromJson(result.Response);
        }

        /// <summary>
        /// Fetches documents from the firm-wide v3 endpoint by a list of ids, with one q[id_in][]
        /// entry per id.
        /// </summary>
        public async Task<GetDocumentsResponseV3?> GetDocumentsByIds(IEnumerable<long> documentIds)
        {
            var queryParams = HttpUtility.ParseQueryString(string.Empty);
            foreach (var documentId in documentIds)
            {
                queryParams.Add("q[id_in][]", documentId.ToString());
            }

            AppendDocumentsRequestIncludes(queryParams);

            var result = await Get($"{DocumentsPathV3}?{queryParams}", true);
            return BaseJsonServerObject<GetDocumentsResponseV3>.FromJson(result.Response);
        }

        /// <summary>
        /// Looks up a document on the client-scoped v3 endpoint using a q[id_eq] filter and returns
        /// the list response as parsed.
        /// </summary>
        public async Task<GetDocumentsResponseV3?> GetDocument(long id)
        {
            var queryParams = HttpUtility.ParseQueryString(string.Empty);
            queryParams.Add("q[id_eq]", id.ToString());

            AppendDocumentsRequestIncludes(queryParams);

            var url = BaseUrl + $"/v3/client/documents?{queryParams}";
            var result = await Get(url, true);

            return BaseJsonServerObject<GetDocumentsResponseV3>.FromJson(result.Response);
        }

        /// <summary>
        /// v1 single-document read, delegated to GetDocumentRequest together with this instance.
        /// </summary>
        public async Task<GetDocumentRequest.Response?> GetDocumentV1(long accountId, long id)
        {
            return await new GetDocumentRequest(accountId, id, this).Run();
        }

        /// <summary>
        /// v1 document update, delegated to UpdateDocumentRequest together with this instance.
        /// </summary>
        public async Task<DocumentDtoV1?> UpdateDocument(long accountId, long id, UpdateDocumentRequest.Args args)
        {
            return await new UpdateDocumentRequest(accountId, id, args, this).Run();
        }

        /// <summary>
        /// Returns the raw ApiResponse, whose status CheckErrors has already accepted.
        /// </summary>
        public async Task<ApiResponse> DeleteDocument(long accountId, long documentId)
        {
            var path = BaseUrl + $"/v1/clients/{accountId}/documents/{documentId}";
            var result = await Delete(path, true);

            return result;
        }

        /// <summary>
        /// Deletes several documents in one POST. The body is a document_ids array, and the reply
        /// body is ignored.
        /// </summary>
        public async Task BatchDeleteDocuments(long accountId, IReadOnlyCollection<long> documentIds)
        {
            var path = $"{ClientsPath}{accountId}/document_tree_nodes/batch_destroy";
            var payload = new { document_ids = documentIds };
            await Post(path, payload.ToJson(), true);
        }

        /// <summary>
        /// POSTs with null data, so the request has no body and no Content-Type.
        /// </summary>
        public async Task<ApiResponse> RestoreDocument(long accountId, long documentId)
        {
            var path = BaseUrl + $"/v1/clients/{accountId}/documents/{documentId}/restore";
            var result = await Post(path, null, true); // no data here

            return result;
        }

        /// <summary>
        /// Same move request as MoveDirectory, but fills DocumentIds instead of DirectoryIds.
        /// </summary>
        public Task<MoveNodeRequest.MoveNodeResponse?> MoveDocument(long accountId, long id, long? newAccountId, long newParentId)
        {
            return new MoveNodeRequest(accountId, new MoveNodeRequest.Args { DocumentIds = new[] { id }, TargetClientId = newAccountId, TargetDirectoryId = newParentId }, this).Run();
        }

        /// <summary>
        /// PATCHes file_name, wrapped in a 'document' object, and parses the rename result.
        /// </summary>
        public async Task<RenameDocumentResponse?> RenameDocument(long accountId, long id, string newName)
        {
            var url = $"{BaseUrl}/v1/clients/{accountId}/documents/{id}";
            var payload = new { document = new { file_name = newName } };

            var result = await Patch(url, payload.ToJson(), true);

            return BaseJsonServerObject<RenameDocumentResponse>.FromJson(result.Response);
        }

        /// <summary>
        /// Downloads a document to destinationPath using its own HttpClient with the download
        /// timeout and the stored bearer token. The target file is created or overwritten only
        /// after a success status, so an error reply leaves an existing file untouched.
        /// </summary>
        public async Task DownloadDocument(long accountId, long documentId, string destinationPath, CancellationToken cancellationToken = default)
        {
            var requestUrl = string.Format(DownloadDocumentPath, accountId, documentId);
            var requestId = Guid.NewGuid().ToString("N");
            _logger.Trace("Request started", requestId, "GET", requestUrl);
            var stopwatch = Stopwatch.StartNew();

            try
            {
                using var client = new HttpClient(LanneTecHttpHandler.Create(decompress: true));
                client.Timeout = _connectionInfo.DownloadTimeout;
                AddAuthorizationToken(client);
                client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);
                client.DefaultRequestHeaders.Add("X-RequestId", requestId);
                var response = await client.GetAsync(requestUrl, cancellationToken);
                _reachabilityReporter.ReportResponseReceived();

                _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warn("Failed to download file", requestUrl, response.StatusCode);
                    throw new ServerRequestException("Download failed", response.StatusCode, requestUrl);
                }

                // FileShare.None keeps other handles from opening the file while the copy runs.
                await using var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(fs, cancellationToken);

                _logger.Info($"File downloaded successfully. Path: '{destinationPath}'.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancellation — rethrow unchanged so cooperative cancellation works.
                throw;
            }
            catch (TaskCanceledException ex)
            {
                _logger.Trace("Request timeout", requestId, stopwatch.Elapsed);
                _reachabilityReporter.ReportNoResponse(ex);
                // HttpClient.Timeout is a hard safety net; our own timeout is enforced via DownloadTimeout above.
                throw new ServerRequestException("HttpClient request timed out.", HttpStatusCode.GatewayTimeout, requestUrl, ex);
            }
            catch (ServerRequestException ex)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                ThrowIfServerUnreachable(ex);
                throw;
            }
            finally
            {
                OperationMetricScope.AddBackendRequestToCurrent(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Adds each entry of DocumentsRequestIncludes to the given collection as a repeated
        /// includes[] value.
        /// </summary>
        private static void AppendDocumentsRequestIncludes(NameValueCollection queryParams)
        {
            foreach (var include in DocumentsRequestIncludes)
            {
                queryParams.Add("includes[]", include);
            }
        }
        #endregion



        #region LanneTec.Api/DocumentsStorage
        /// <summary>
        /// Resolves a download path to the storage URL the server redirects to. Auto-redirect is
        /// off so the 302 and its Location header stay visible. Any other status, or a missing
        /// Location, throws ServerRequestException.
        /// </summary>
        public async Task<Uri> ResolveStorageUrl(string downloadPath, CancellationToken cancellationToken = default)
        {
            var requestId = Guid.NewGuid().ToString("N");
            _logger.Trace("Request started", requestId, "GET", downloadPath);
            var stopwatch = Stopwatch.StartNew();

            try
            {
                using var client = new HttpClient(LanneTecHttpHandler.Create(allowAutoRedirect: false));
                client.Timeout = _connectionInfo.RequestTimeout;
                AddAuthorizationToken(client);
                client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);
                client.DefaultRequestHeaders.Add("X-RequestId", requestId);

                using var response = await client.GetAsync(downloadPath, cancellationToken);
                _reachabilityReporter.ReportResponseReceived();

                _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode);

                // 302 redirect to a pre-signed storage url.
                if (response.StatusCode != HttpStatusCode.Found || response.Headers.Location is null)
                {
                    _logger.Warn("Failed to resolve storage url", downloadPath, response.StatusCode);
                    throw new ServerRequestException("Storage url resolution failed", response.StatusCode, downloadPath);
                }

                var storageUrl = response.Headers.Location;
                return storageUrl.IsAbsoluteUri ? storageUrl : new Uri(new Uri(downloadPath), storageUrl);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancellation — rethrow unchanged so cooperative cancellation works.
                throw;
            }
            catch (TaskCanceledException ex)
            {
                _logger.Trace("Request timeout", requestId, stopwatch.Elapsed);
                _reachabilityReporter.ReportNoResponse(ex);
                // HttpClient.Timeout is a hard safety net; our own timeout is enforced via RequestTimeout above.
                throw new ServerRequestException("HttpClient request timed out.", HttpStatusCode.GatewayTimeout, downloadPath, ex);
            }
            catch (Exception ex) when (ex is not ServerRequestException)
            {
                // The filter keeps the ServerRequestException from the status check out of this
                // block, so it propagates without the socket check.
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                ThrowIfServerUnreachable(ex);
                throw;
            }
            finally
            {
                OperationMetricScope.AddBackendRequestToCurrent(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Reads an inclusive byte range: rangeFrom 0 and rangeTo 1023 ask for 1024 bytes. Only 206
        /// Partial Content is accepted, so a 200 carrying the full body counts as a failure.
        /// </summary>
        public async Task<byte[]> DownloadStorageRange(Uri storageUrl, long rangeFrom, long rangeTo, CancellationToken cancellationToken = default)
        {
            return await ExecuteStorageRequest(storageUrl, $"bytes={rangeFrom}-{rangeTo}", async client =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, storageUrl);
                request.Headers.Range = new RangeHeaderValue(rangeFrom, rangeTo);

                using var response = await client.SendAsync(request, cancellationToken);

                // PartialContent (206) is the expected outcome of a satisfiable range request.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    _logger.Warn("Storage did not serve the requested range", storageUrl.Host, response.StatusCode);
                    // Only the scheme, host and path of the storage URL appear in the exception;
                    // the query is dropped.
                    throw new ServerRequestException("Ranged storage download failed", response.StatusCode, storageUrl.GetLeftPart(UriPartial.Path));
                }

                return await response.Content.ReadAsByteArrayAsync(cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Downloads the whole storage object to destinationPath through ExecuteStorageRequest,
        /// creating the file only after a success status. The bool result exists only to fit the
        /// generic helper's signature.
        /// </summary>
        public async Task DownloadStorageContent(Uri storageUrl, string destinationPath, CancellationToken cancellationToken = default)
        {
            await ExecuteStorageRequest(storageUrl, $"-> '{destinationPath}'", async client =>
            {
                using var response = await client.GetAsync(storageUrl, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warn("Failed to download from storage", storageUrl.Host, response.StatusCode);
                    throw new ServerRequestException("Storage download failed", response.StatusCode, storageUrl.GetLeftPart(UriPartial.Path));
                }

                await using var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(fs, cancellationToken);

                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Shared wrapper for storage calls. It creates a client with the download timeout and
        /// User-Agent, but with no bearer token and no request-id header, then runs sendRequest and
        /// maps timeouts and socket errors. Logs show the URL without its query. It records no
        /// metric and makes no reachability report.
        /// </summary>
        private async Task<T> ExecuteStorageRequest<T>(Uri storageUrl, string requestDetails, Func<HttpClient, Task<T>> sendRequest,
            CancellationToken cancellationToken)
        {
            var requestId = Guid.NewGuid().ToString("N");
            var requestUrl = storageUrl.GetLeftPart(UriPartial.Path);
            _logger.Trace("Request started", requestId, "GET", requestUrl, requestDetails);
            var stopwatch = Stopwatch.StartNew();

            try
            {
                using var client = new HttpClient(LanneTecHttpHandler.Create(decompress: true));
                client.Timeout = _connectionInfo.DownloadTimeout;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);

                var result = await sendRequest(client);

                _logger.Trace("Request completed", requestId, stopwatch.Elapsed);
                return result;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancellation — rethrow unchanged so cooperative cancellation works.
                throw;
            }
            catch (TaskCanceledException ex)
            {
                _logger.Trace("Request timeout", requestId, stopwatch.Elapsed);
                throw new ServerRequestException("HttpClient request timed out.", HttpStatusCode.GatewayTimeout, requestUrl, ex);
            }
            catch (Exception ex) when (ex is not ServerRequestException)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                ServerOfflineException.ThrowIfSocketExceptionInChain(ex);
                throw;
            }
        }
        #endregion





        #region LanneTec/Api/Features
        /// <summary>
        /// Reads the firm's feature flags without a bearer token.
        /// </summary>
        internal async Task<FeatureFlagsResponse?> GetFirmFeatureFlags()
        {
            var path = $"{BaseUrl}/v1/feature_flags";
            var apiResponse = await Get(path);

            return BaseJsonServerObject<FeatureFlagsResponse>.FromJson(apiResponse.Response);
        }
        #endregion



        #region LanneTec/Api/Feedback
        /// <summary>
        /// Builds the error-report form from placeholder names, the sender's email, the message,
        /// environment info and two attachments that are always included. The event and install log
        /// archives are added only when non-empty. UploadFeedbackData only sends the form, so
        /// CheckErrors here turns a failed status into an exception.
        /// </summary>
        internal async Task SendFeedback(SendFeedbackArgs sendFeedbackArgs)
        {
            var fields = new List<FeedbackData>
            {
                new("error_report[first_name]", "<not filled>"),
                new("error_report[last_name]", "<not filled>"),
                new("error_report[email]", sendFeedbackArgs.Email),
                new("error_report[body]", sendFeedbackArgs.Message),
                new("error_report[user_agent]", sendFeedbackArgs.AppVersionInfo),
                new("error_report[os]", sendFeedbackArgs.OsInfo),
                new("error_report[platform]", sendFeedbackArgs.OsType),
                new("error_report[attachments][]", "Logs.zip", sendFeedbackArgs.LogsAttachment, true),
                new("error_report[attachments][]", "ReportInfo.txt", sendFeedbackArgs.ReportInfoAttachment, true)
            };

            if (sendFeedbackArgs.EventLogsAttachment?.Length > 0)
            {
                fields.Add(new("error_report[attachments][]", "EventLogs.zip", sendFeedbackArgs.EventLogsAttachment, true));
            }

            if (sendFeedbackArgs.InstallLogsAttachment?.Length > 0)
            {
                fields.Add(new("error_report[attachments][]", "InstallLogs.zip", sendFeedbackArgs.InstallLogsAttachment, true));
            }

            var result = await UploadFeedbackData(fields.ToArray());
            CheckErrors(result);
        }

        /// <summary>
        /// Sends the feedback form as multipart data using its own client with the upload timeout
        /// and no bearer token. Text fields become string parts, and attachments become
        /// octet-stream parts with a file name. The response is returned as an ApiResponse without
        /// any status check.
        /// </summary>
        private async Task<ApiResponse> UploadFeedbackData(FeedbackData[] data)
        {
            // The GUID gives each request a distinct boundary string.
            string boundary = $"---------------------------{Guid.NewGuid()}";
            var content = new MultipartFormDataContent(boundary);

            foreach (FeedbackData field in data)
            {
                if (field.IsAttachment)
                {
                    var byteArrayContent = new ByteArrayContent(field.Content);
                    // The name and file name are wrapped in literal double quotes before being set
                    // on the header.
                    byteArrayContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "\"" + field.FormName + "\"",
                        FileName = "\"" + field.ItemName + "\""
                    };
                    byteArrayContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    content.Add(byteArrayContent);
                }
                else
                {
                    var stringContent = new StringContent(Encoding.UTF8.GetString(field.Content));
                    stringContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "\"" + field.FormName + "\""
                    };
                    content.Add(stringContent);
                }
            }

            // AddCorrelation, given the connection info, extends the report URL before sending.
            var requestUrl = $"{BaseUrl}{ErrorReportPath}".AddCorrelation(_connectionInfo);
            var requestId = Guid.NewGuid().ToString("N");
            _logger.Trace("Request started", requestId, "POST", requestUrl);
            var stopwatch = Stopwatch.StartNew();

            using var client = new HttpClient(LanneTecHttpHandler.Create(decompress: true));
            client.Timeout = _connectionInfo.UploadTimeout;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);
            client.DefaultRequestHeaders.Add("X-RequestId", requestId);

            try
            {
                // No cancellation token is passed, so only UploadTimeout bounds this call.
                var response = await client.PostAsync(requestUrl, content);

                _logger.Trace("Request completed", requestId, stopwatch.Elapsed, response.StatusCode);

                var result = await response.Content.ReadAsStringAsync();

                return new ApiResponse(response, result, response.Headers, response.StatusCode, requestUrl, null, HttpMethod.Post, requestId);
            }
            catch (HttpRequestException ex)
            {
                // Failures are logged and rethrown unchanged. No socket mapping or reachability
                // reporting happens here.
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Trace("Request failed", requestId, stopwatch.Elapsed, ex);
                throw;
            }
        }
        #endregion



        #region LanneTec/Api/Login
        /// <summary>
        /// The sign-in and 2FA code endpoints use the authentication host, while token refresh,
        /// current actor and license use the firm host.
        /// </summary>
        private string SignInPath => AuthHostUrl + "/v1/authentication_tokens";

        private string CurrentActorBasePath => BaseUrl + "/v1/current_actor?includes[]=policy&includes[]=user";
        private string LicenseApiPath => $"{BaseUrl}/v1/firm?includes[]=subscription";

        private string RefreshTokenPath => BaseUrl + "/v1/authentication_tokens/refresh";
        private string SmsAuthPath => AuthHostUrl + "/v1/user/sms_auth";
        private string EmailAuthPath => AuthHostUrl + "/v1/user/email_auth";

        /// <summary>
        /// Builds the sign-in body in one of two shapes: an external ID token, or email and
        /// password with a session duration. Both shapes carry the optional firm id, 2FA code and
        /// code type, plus the fingerprint. The POST goes out without a bearer token, and 2FA
        /// prompts and other failures arrive as exceptions from CheckErrors.
        /// </summary>
        internal async Task<LoginResponse?> SignIn(LoginArgs loginArgs)
        {
            // FirmId becomes its decimal string, or null when it is absent.
            var firmId = loginArgs.FirmId.HasValue ? loginArgs.FirmId.ToString() : null;
            string request;

            if (loginArgs.UseGoogleAuth)
                request = LoginRequest.New(loginArgs.GoogleIdToken, firmId, loginArgs.TwoFaCode?.Code, Get2FaTypeString(loginArgs.TwoFaCode?.CodeType), loginArgs.Fingerprint);
            else
            {
                // Password sign-in needs both values, and this check runs before any request is
                // sent.
                if (loginArgs.Mail is null || loginArgs.Password is null)
                {
                    throw new InvalidOperationException("loginArgs.Mail and loginArgs.Password are required.");
                }

                request = LoginRequest.New(loginArgs.Mail, loginArgs.Password, loginArgs.SessionDuration,
                    loginArgs.TwoFaCode?.Code, firmId, Get2FaTypeString(loginArgs.TwoFaCode?.CodeType), loginArgs.Fingerprint);
            }

            var result = await Post(SignInPath, request);

            // The reply is parsed with ApiSerializer rather than BaseJsonServerObject.
            var response = ApiSerializer.FromJson<LoginResponse>(result.Response);

            return response;
        }

        /// <summary>
        /// Revokes the stored token on the current firm host.
        /// </summary>
        internal async Task DeleteCurrentAuthToken()
        {
            var response = await Delete(BaseUrl + "/v1/authentication_tokens", true);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Revokes a token on another firm's host. The URL is built from firmSubDomain and
        /// firmHost, and the given accessToken is sent instead of the stored one.
        /// </summary>
        internal async Task DeleteAuthToken(string firmSubDomain, string firmHost, string accessToken)
        {
            var url = GetFirmApiUrl(firmSubDomain, firmHost) + "/v1/authentication_tokens";
            var response = await ExecuteRequestInternal(HttpMethod.Delete, url, authRequired: true, accessToken: accessToken);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Reads the current actor with the policy and user includes.
        /// </summary>
        internal async Task<CurrentActorResponse?> GetCurrentActor()
        {
            var result = await Get(CurrentActorBasePath, true);

            return ApiSerializer.FromJson<CurrentActorResponse>(result.Response);
        }

        internal async Task<LicenseResponse?> GetLicense()
        {
            var result = await Get(LicenseApiPath, true);

            return ApiSerializer.FromJson<LicenseResponse>(result.Response);
        }

        /// <summary>
        /// Refreshes against the current firm host; the overload below targets a named firm host
        /// instead.
        /// </summary>
        internal Task<LoginResponse?> RefreshToken(string authTokenId, string refreshToken)
        {
            return RefreshTokenAt(RefreshTokenPath, authTokenId, refreshToken);
        }

        internal Task<LoginResponse?> RefreshToken(string firmSubDomain, string firmHost, string authTokenId, string refreshToken)
        {
            return RefreshTokenAt(GetFirmApiUrl(firmSubDomain, firmHost) + "/v1/authentication_tokens/refresh", authTokenId, refreshToken);
        }

        internal async Task<RequestCodeResponse?> RequestSmsCode(LoginArgs loginArgs)
        {
            return await RequestCodeInternal(loginArgs, SmsAuthPath);
        }

        internal async Task<RequestCodeResponse?> RequestEmailCode(LoginArgs loginArgs)
        {
            return await RequestCodeInternal(loginArgs, EmailAuthPath);
        }

        /// <summary>
        /// Requests a 2FA code at path, which is the SMS or email endpoint. A firm id is required,
        /// otherwise ArgumentException is thrown. The body carries either the external ID token or
        /// the email and password.
        /// </summary>
        private async Task<RequestCodeResponse?> RequestCodeInternal(LoginArgs loginArgs, string path)
        {
            if (loginArgs.FirmId.HasValue)
            {
                var firmId = loginArgs.FirmId.Value;
                string request;

                if (loginArgs.UseGoogleAuth)
                {
                    if (string.IsNullOrEmpty(loginArgs.GoogleIdToken))
                    {
                        throw new ArgumentException("Request 2FA code: GoogleIdToken is missing for GoogleAuth");
                    }

                    request = new TwoFaCodeRequest
                    {
                        FirmId = firmId.ToString(),
                        GoogleIdToken = loginArgs.GoogleIdToken,
                    }.ToJson();
                }
                else
                {
                    if (loginArgs.Mail is null || loginArgs.Password is null)
                    {
                        throw new InvalidOperationException("loginArgs.Mail and loginArgs.Password are required.");
                    }

                    request = new TwoFaCodeRequest
                    {
                        FirmId = firmId.ToString(),
                        Email = loginArgs.Mail,
                        Password = loginArgs.Password,
                    }.ToJson();
                }

                var result = await Post(path, request);
                CheckRequestCodeErrors(result);
                CheckErrors(result);
                return BaseJsonServerObject<RequestCodeResponse>.FromJson(result.Response);
            }

            throw new ArgumentException("Request 2FA code: Firm data is missing");
        }

        /// <summary>
        /// Handles 400 replies from the 2FA code endpoints. When the parsed body has a reason whose
        /// ReasonType is not Unknown, it throws an AuthorizationException carrying both the reason
        /// and the message. Unknown reasons and all other statuses are left to CheckErrors.
        /// </summary>
        private void CheckRequestCodeErrors(ApiResponse apiResponse)
        {
            var response = apiResponse.Response;
            var httpStatusCode = apiResponse.Code;

            if (httpStatusCode == HttpStatusCode.BadRequest)
            {
                if (RequestTwoFaCodeError.TryParse(response, out var responseObject))
                {
                    if (!string.IsNullOrEmpty(responseObject?.Errors?.General?.Reason))
                    {
                        var errorCode = responseObject.Errors.General.ReasonType;
                        switch (errorCode)
                        {
                            case AuthorizationErrorCodes.Unknown:
                                break;
                            default:
                                throw new AuthorizationException(response, errorCode, responseObject.Errors.General.Reason, responseObject.Errors.General.Message, CreateAuthorizationFailureContext(apiResponse));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the code type to the API's string value; null or an unlisted type gives null.
        /// </summary>
        private string? Get2FaTypeString(TwoFaCodeType? codeType)
        {
            return codeType switch
            {
                TwoFaCodeType.App => "auth_app",
                TwoFaCodeType.Sms => "sms",
                TwoFaCodeType.Email => "email",
                _ => null
            };
        }

        /// <summary>
        /// PUTs the body built by RefreshRequest.New without a bearer header and parses the
        /// returned login data.
        /// </summary>
        private async Task<LoginResponse?> RefreshTokenAt(string refreshTokenPath, string authTokenId, string refreshToken)
        {
            var req = RefreshRequest.New(authTokenId, refreshToken);
            var result = await Put(refreshTokenPath, req);
            result.EnsureSuccessStatusCode();

            return ApiSerializer.FromJson<LoginResponse>(result.Response);
        }

        /// <summary>
        /// Builds a firm API URL from the current protocol and port, the given subdomain and host,
        /// and the 'api' path, without changing _baseUrl.
        /// </summary>
        private string GetFirmApiUrl(string firmSubDomain, string firmHost)
        {
            var url = new Url
            {
                Protocol = _baseUrl.Protocol,
                Port = _baseUrl.Port,
                Path = ApiPath,
                SubDomain = firmSubDomain,
                Host = firmHost
            };

            return url.Full;
        }
        #endregion


        #region LanneTec/Api/OpenInWeb
        /// <summary>
        /// Turns a web action into a link that signs the browser in: the action's relative URL is
        /// wrapped in a one-time-token sign-in URL.
        /// </summary>
        internal Task<Uri?> GetPreAuthenticatedWebActionUrl(IWebAction webAction)
        {
            return GeneratePreAuthenticatedWebAppUrl(webAction.GetAppRelativeUrl());
        }

        private async Task<Uri> GeneratePreAuthenticatedWebAppUrl(string appRelativeUrl)
        {
            var oneTimeTokensResponse = await PostOneTimeTokens();

            var webAppUrl = _baseUrl.AppNoPort + "/" + appRelativeUrl;
            // Both the token and the target URL are escaped as query values, so an '&' or '?'
            // inside the target cannot split the outer query.
            var authenticatedWebAppUrl = $"{_baseUrl.Base}/desktop_token_auths?auth_token={Uri.EscapeDataString(oneTimeTokensResponse.OneTimeToken)}&redirect_url={Uri.EscapeDataString(webAppUrl)}";

            return new Uri(authenticatedWebAppUrl);
        }

        private async Task<PostOneTimeTokensResponse> PostOneTimeTokens()
        {
            var path = BaseUrl + "/v1/desktop/one_time_tokens";
            // Uses the custom-agent Post overload, which always sends the bearer token, with a
            // fixed User-Agent string. data is null, so no body is sent.
            var apiResponse = await Post(path, null, "LanneTec Windows Application");

            return BaseJsonServerObject<PostOneTimeTokensResponse>.FromJson(apiResponse.Response);
        }
        #endregion



        #region LanneTec/Api/SessionPauseCheck

        private string SessionPauseStatusPath => BaseUrl + "/v1/sessions/pause_status";
        private string SessionResumePath => BaseUrl + "/v1/sessions/resume";

        /// <summary>
        /// Reads the pause status with a bearer token. A 440 reply throws SessionPausedException
        /// from the shared request path.
        /// </summary>
        public async Task CheckSessionPauseStatus()
        {
            var result = await Get(SessionPauseStatusPath, true);
            CheckErrors(result);
        }

        /// <summary>
        /// POSTs with no body to resume the session.
        /// </summary>
        public async Task ResumeSession()
        {
            var result = await Post(SessionResumePath, null, true);

            CheckErrors(result);
        }

        #endregion



        #region LanneTec/Api/Subdomain
        /// <summary>
        /// The firm domain is appended to value_eq= as-is, without escaping.
        /// </summary>
        private string SubdomainsApiPath => BaseUrl + "/v1/subdomains?value_eq=";

        /// <summary>
        /// Returns true only when exactly one subdomain matches; zero or several matches give
        /// false.
        /// </summary>
        internal async Task<bool> DoesSubdomainExist(string firmDomain)
        {
            var result = await Get(SubdomainsApiPath + firmDomain);
            var subdomains = BaseJsonServerObject<SubDomainResponse>.FromJson(result.Response);

            return subdomains.Meta.TotalCount == 1; // single firm
        }

        /// <summary>
        /// Returns the firm of the single match, or null when the count is not exactly one.
        /// </summary>
        internal async Task<SubDomainResponse.FirmDto?> GetFirm(string firmDomain)
        {
            var result = await Get(SubdomainsApiPath + firmDomain);
            var subdomains = BaseJsonServerObject<SubDomainResponse>.FromJson(result.Response);

            if (subdomains.Meta.TotalCount == 1)
            {
                //only one firm can be existed on one subdomain
                return subdomains.Subdomains.First().Firm;
            }

            return null;
        }
        #endregion



        #region LanneTec/Api/TaxReturnsData
        /// <summary>
        /// Creates a tax return that links the client id and the document id, sent with a bearer
        /// token.
        /// </summary>
        internal async Task<TaxReturnCreateResponse?> CreateTaxReturn(long accountId, long documentId)
        {
            var path = $"{BaseUrl}/v1/clients/{accountId}/tax_returns";
            var requestData = new TaxReturnCreateRequest
            {
                TaxReturn = new TaxReturnCreateRequest.TaxReturnObject
                {
                    AccountId = accountId,
                    DocumentId = documentId,
                }
            }.ToJson();

            var apiResponse = await Post(path, requestData, authRequired: true);

            return BaseJsonServerObject<TaxReturnCreateResponse>.FromJson(apiResponse.Response);
        }
        #endregion

        #region Client

        private string AccountsPath => BaseUrl + $"/v1/clients";

        /// <summary>
        /// Builds the client-list query from optional paging, updated-since and name-filter values.
        /// includes=policy is always added, so the URL always has a query: per 50 and page 2 give
        /// '/v1/clients?per=50&amp;page=2&amp;includes=policy'. timeOut replaces the default
        /// request timeout for this call.
        /// </summary>
        internal async Task<AccountsGetResponse?> GetAccounts(GetAccountsArgs getAccountsArgs)
        {
            var updated = getAccountsArgs.Updated;
            var per = getAccountsArgs.Per;
            var page = getAccountsArgs.Page;
            var filterStr = getAccountsArgs.FilterStr;
            var timeOut = getAccountsArgs.TimeOut;

            var urlParams = new List<string>();
            if (per.HasValue) { urlParams.Add($"per={per}"); }
            if (page.HasValue) { urlParams.Add($"page={page}"); }
            if (updated.HasValue)
            {
                // The time is converted to UTC and formatted with a new DateTimeFormatInfo, which
                // is culture-invariant, so the output does not depend on machine settings. The
                // value is sent inside double quotes.
                var dateString = updated.Value.ToUniversalTime().ToString(":ddd, d MMM yyyy HH:mm: ss UTC +0000", new System.Globalization.DateTimeFormatInfo());
                urlParams.Add("q[updated_at_gt]=\"" + dateString + "\"");
                urlParams.Add("includes[no_filters_meta]");
            }
            if (!string.IsNullOrWhiteSpace(filterStr))
            {
                // The filter text is percent-escaped, and whitespace-only text is skipped.
                urlParams.Add("q[account_name_or_code_cont]=" + Uri.EscapeDataString(filterStr));
            }

            urlParams.Add("includes=policy");

            var path = AccountsPath + (urlParams.Count > 0 ? "?" + string.Join("&", urlParams) : null);

            var result = await Get(path, authRequired: true, timeOut: timeOut);
            var response = BaseJsonServerObject<AccountsGetResponse>.FromJson(result.Response);

            return response;
        }

        /// <summary>
        /// Builds the create-client body: the type description, the names, one client assignment
        /// for the given actor, one user entry with a null email and an empty invitation message.
        /// Contacts that have an id are referenced by id. Contacts without one are sent in full,
        /// using the client's company name.
        /// </summary>
        internal async Task<AccountsCreateResponse?> CreateAccount(CreateAccountArgs createAccountArgs)
        {
            var dto = createAccountArgs.Dto;

            var request = new AccountsCreateRequest
            {
                AccountType = dto.AccountType.GetDescription() ?? string.Empty,
                AccountName = dto.AccountName,
                FirstName = dto.FirstName,
                LastName = dto.LastName,
                CompanyName = dto.CompanyName,
                ClientAssignmentsAttributes = new List<AccountsCreateRequest.ClientAssignmentsAttribute>
                {
                    new()
                    {
                        ActorId = createAccountArgs.ActorId,
                        ActorType = createAccountArgs.ActorType
                    }
                },
                UsersAttributes = new List<AccountsCreateRequest.UsersAttribute>
                {
                    new()
                    {
                        Email = null,
                    }
                },
                ContactsInvitation = new AccountsCreateRequest.ContactsInvitationDto
                {
                    Message = string.Empty
                }
            };

            var existingContactIds = dto.ContactDtoList
                .Where(c => !string.IsNullOrEmpty(c.Id))
                .Select(c => c.Id!)
                .ToArray();

            // This is a deferred query, so it is evaluated again for Any and again for the loop.
            var newContacts = dto.ContactDtoList
                .Where(c => string.IsNullOrEmpty(c.Id));

            // ContactIds and Contacts stay unset when their lists would be empty.
            if (existingContactIds.Any())
            {
                request.ContactIds = existingContactIds;
            }

            if (newContacts.Any())
            {
                request.Contacts = new List<AccountsCreateRequest.Contact>();

                foreach (var contact in newContacts)
                {
                    var newContact = new AccountsCreateRequest.Contact
                    {
                        ContactName = contact.ContactName,
                        FirstName = contact.FirstName,
                        LastName = contact.LastName,
                        Email = contact.ContactEmail,
                        CompanyName = dto.CompanyName,
                    };
                    request.Contacts.Add(newContact);
                }
            }

            var json = request.ToJson();
            var result = await Post(AccountsPath, json, authRequired: true);
            // Maps the duplicate-name case to AccountExistsException. ExecuteRequestInternal runs
            // the same check for POSTs to AccountsPath before CheckErrors.
            CheckAccountErrors(result);

            var response = BaseJsonServerObject<AccountsCreateResponse>.FromJson(result.Response);
            return response;
        }

        /// <summary>
        /// Notifies a client about several documents at once. Only 204 counts as success here: 200,
        /// 201 or 202 pass CheckErrors but still lead to a ServerRequestException.
        /// </summary>
        internal async Task SendBatchClientNotificationAsync(SendBatchClientNotificationArgs args, CancellationToken cancellationToken)
        {
            var path = $"{AccountsPath}/{args.AccountId}/documents/batch_notify_client";

            var json = new BatchNotifyClientRequest
            {
                DocumentIds = args.DocumentIds
            }.ToJson();

            var apiResponse = await Post(path, json, authRequired: true, cancellationToken: cancellationToken);

            if (apiResponse.Code != HttpStatusCode.NoContent)
            {
                throw new ServerRequestException("Request failed: Unexpected status code for batch_notify_client",
                    apiResponse.Code, path);
            }
        }

        internal async Task<SingleAccountGetResponse?> GetAccount(long accountId)
        {
            // Reads one client with the policy include.
            var path = $"{BaseUrl}/v1/clients/{accountId}?&includes=policy";
            var result = await Get(path, true);

            return BaseJsonServerObject<SingleAccountGetResponse>.FromJson(result.Response);
        }

        /// <summary>
        /// Throws AccountExistsException for any non-200 reply whose body contains the
        /// duplicate-name text. All other replies pass through unchanged.
        /// </summary>
        private void CheckAccountErrors(ApiResponse apiResponse)
        {
            var response = apiResponse.Response;
            var httpStatusCode = apiResponse.Code;

            if (httpStatusCode != HttpStatusCode.OK)
            {
                if (response.Contains("Account name has already been taken"))
                {
                    throw new AccountExistsException(response);
                }
            }
        }
        #endregion
    }
}
