/*
 * Immutable holder for request, upload and download timeouts and a request header delay string,
 * all fixed at construction.
 */
namespace IxraRia.Application.ApplicationInfo;


public class AppConfig
{
    public AppConfig(TimeSpan requestTimeout, TimeSpan uploadTimeout, TimeSpan downloadTimeout,
        string requestHeaderDelay)
    {
        RequestTimeout = requestTimeout;
        UploadTimeout = uploadTimeout;
        DownloadTimeout = downloadTimeout;
        RequestHeaderDelay = requestHeaderDelay;
    }

    public TimeSpan RequestTimeout { get; }
    public TimeSpan UploadTimeout { get; }
    public TimeSpan DownloadTimeout { get; }
    public string RequestHeaderDelay { get; }
}
