namespace IxraRia.DataAccess.Interfaces;

/// <summary>
/// DownloadRange and DownloadContent take the Uri from ResolveStorageUrl. Range bounds are
/// inclusive: rangeFrom 0 and rangeTo 99 request 100 bytes.
/// </summary>
public interface IStorageDownloadClient
{
    /// Resolves a relative storage download path (e.g. /api/blobs/{id}/content) using the
    /// current storage proxy cluster, then follows the workbench-api redirect to return the
    /// blob storage URL (SAS URL or local file:// URL in weaver mode).
    Task<Uri> ResolveStorageUrl(string downloadPath, CancellationToken cancellationToken = default);
    /// Downloads the byte range [<paramref name="rangeFrom"/>, <paramref name="rangeTo"/>] from a
    /// resolved blob storage URL.
    Task<byte[]> DownloadRange(Uri storageUrl, long rangeFrom, long rangeTo, CancellationToken cancellationToken = default);
    /// Downloads a blob directly from a known storage URL to a local file, with a stall watchdog.
    Task DownloadContent(Uri storageUrl, string destinationPath, CancellationToken cancellationToken = default);
}
