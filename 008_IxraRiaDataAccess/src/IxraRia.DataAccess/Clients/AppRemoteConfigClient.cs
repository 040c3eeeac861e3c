/*
 * Downloads a remote configuration document as a string over HTTP and retries failed attempts
 * through a Polly policy with the delays the caller supplies. Each attempt creates its own
 * HttpClient. Forbidden and not-found responses yield null without a retry, while other failures
 * throw so that the policy can try again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients;

public sealed class AppRemoteConfigClient : IAppRemoteConfigClient
{
    private readonly Uri _configUri;
    private readonly string _userAgent;
    private readonly IReadOnlyList<TimeSpan> _retryDelays;

    public AppRemoteConfigClient(
        Uri configUri,
        string userAgent,
        IReadOnlyList<TimeSpan> retryDelays)
    {
        _configUri = configUri;
        _userAgent = userAgent;
        _retryDelays = retryDelays;
    }

    public async Task<string> DownloadAsync(CancellationToken cancellationToken)
    {
        return await CreateRetryPolicy(cancellationToken)
            .ExecuteAsync(token => DownloadOnceAsync(token), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The policy retries once per entry in the delays list, so three delays allow up to four
    /// attempts. A TaskCanceledException is retried only while the caller's token is not cancelled,
    /// as with a request timeout. If the caller cancels, retrying stops at once.
    /// </summary>
    private AsyncRetryPolicy CreateRetryPolicy(CancellationToken cancellationToken)
    {
        return Policy
            .Handle<HttpRequestException>()
            .Or<TaskCanceledException>(_ => !cancellationToken.IsCancellationRequested)
            .WaitAndRetryAsync(_retryDelays);
    }

    private async Task<string> DownloadOnceAsync(CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient(
            LanneTecHttpHandler.Create(true, false));

        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);

        using var response = await httpClient.GetAsync(_configUri, cancellationToken).ConfigureAwait(false);

        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            // The policy catches this exception and retries. Once the retries run out, it reaches
            // the caller.
            throw new HttpRequestException(
                $"Non-success remote configuration response. Uri: {_configUri}, StatusCode: {response.StatusCode}",
                null,
                response.StatusCode);
        }

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
