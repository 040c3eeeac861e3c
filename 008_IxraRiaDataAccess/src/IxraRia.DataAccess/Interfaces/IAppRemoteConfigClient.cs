/*
 * Fetches remote app configuration as one string, and the caller can cancel the fetch.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface IAppRemoteConfigClient
{
    Task<string> DownloadAsync(CancellationToken cancellationToken);
}
