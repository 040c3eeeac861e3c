/*
 * Fetches release metadata and downloads installer files with a plain HttpClient instead of the
 * API wrapper, sending the configured user agent on every request. GetReleaseInfo sends a GET to
 * the release info URI, rejects non-success statuses and deserializes the JSON body into
 * ReleaseInfo. DownloadSetupFile resolves a relative path against the release storage URI and
 * streams the file to a temporary path before moving it into place. Each call creates and disposes
 * its own HttpClient, built on a handler from LanneTecHttpHandler.Create.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.Update;

namespace IxraRia.DataAccess.Clients
{
    /// <summary>
    /// Client for checking for updates and downloading the installer.
    /// </summary>
    public class UpdateClient : IUpdateClient
    {
        private readonly Uri _releaseStorageUri;
        private readonly Uri _releaseInfoUri;
        private readonly string _userAgent;
        private readonly ILogger _logger = LogManager.GetLogger();

        public UpdateClient(Uri releaseStorageUri, Uri releaseInfoUri, string userAgent)
        {
            _releaseStorageUri = releaseStorageUri;
            _releaseInfoUri = releaseInfoUri;
            _userAgent = userAgent;
        }

        public async Task<ReleaseInfo> GetReleaseInfo(CancellationToken cancellationToken = default)
        {
            using var httpClient = new HttpClient(LanneTecHttpHandler.Create());
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);

            var response = await httpClient.GetAsync(_releaseInfoUri, cancellationToken)
                .ConfigureAwait(false);

            // The thrown exception carries both the URI and the status code, and the body is not
            // read.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"Non-success release info response. Uri: {_releaseInfoUri}, StatusCode: {response.StatusCode}",
                    inner: null,
                    response.StatusCode
                );
            }

            var releaseInfoJson = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // With Newtonsoft, a body of JSON null deserializes to null here instead of throwing.
            var releaseInfo = JsonConvert.DeserializeObject<ReleaseInfo>(releaseInfoJson);

            return releaseInfo;
        }

        public async Task DownloadSetupFile(string setupRelativePath, string destination)
        {
            // Leading slashes are trimmed so the path resolves under the base URI. For example,
            // with a base path ending in "releases/", the path "/v/setup.exe" becomes
            // "v/setup.exe" and lands under releases/. Left untrimmed, it would resolve from the
            // host root. The base must end in '/' for its last segment to be kept.
            var setupFileUri = new Uri(_releaseStorageUri, setupRelativePath.TrimStart('/'));

            await DownloadFile(setupFileUri, destination);
        }

        private async Task DownloadFile(Uri uri, string destination)
        {
            // The download goes to destination + ".tmp" first, so a failed copy leaves the
            // destination untouched. The final move replaces any existing file.
            var tempDestination = destination + ".tmp";

            using var httpClient = new HttpClient(LanneTecHttpHandler.Create());
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);

            // Both streams are closed before the move, so the temp file is no longer held open
            // when it is renamed.
            await using (var stream = await httpClient.GetStreamAsync(uri))
            await using (var fileStream = new FileStream(tempDestination, FileMode.Create))
            {
                await stream.CopyToAsync(fileStream);
            }

            File.Move(tempDestination, destination, overwrite: true);
        }
    }
}
