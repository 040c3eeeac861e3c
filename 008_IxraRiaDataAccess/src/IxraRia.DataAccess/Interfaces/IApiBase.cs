/*
 * Declares the internal HTTP contract for the data-access layer: a base URL, URL building from
 * endpoint strings, switchable cluster hosts, and one asynchronous method per HTTP verb that
 * returns an ApiResponse.
 */
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Interfaces;

internal interface IApiBase
{
    string BaseUrl { get; }
    string GetUrl(string endpoint);
    /// <summary>
    /// Hosts are set in two ways, as one auth host or as a domain host tied to a subdomain, and
    /// only the domain host has a clear method.
    /// </summary>
    void SetAuthClusterHost(string host);
    void SetDomainClusterHost(string subDomain, string host);
    void ClearDomainClusterHost();

    Task<ApiResponse> Get(
        string path,
        bool authRequired = false,
        TimeSpan? timeOut = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Put, Patch and Post carry a string body, while Get and Delete take only a path; in every
    /// verb authRequired defaults to false and timeOut to null.
    /// </summary>
    Task<ApiResponse> Put(
        string path,
        string data,
        bool authRequired = false,
        TimeSpan? timeOut = null,
        CancellationToken cancellationToken = default);

    Task<ApiResponse> Patch(
        string path,
        string data,
        bool authRequired = false,
        TimeSpan? timeOut = null,
        CancellationToken cancellationToken = default);

    Task<ApiResponse> Post(
        string path,
        string data,
        bool authRequired = false,
        TimeSpan? timeOut = null,
        CancellationToken cancellationToken = default);

    Task<ApiResponse> Delete(
        string path,
        bool authRequired = false,
        TimeSpan? timeOut = null,
        CancellationToken cancellationToken = default);
}
