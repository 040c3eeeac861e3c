/*
 * Describes connection settings and login state: app name and version, user agent, separate
 * timeouts for requests, uploads and downloads, and authorization, on top of the connectivity
 * check in IConnectionState.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface IConnectionInfo : IConnectionState
{
    string AppName { get; }
    string AppVersionString { get; }

    TimeSpan RequestTimeout { get; }
    TimeSpan UploadTimeout { get; }
    TimeSpan DownloadTimeout { get; }
    string RequestHeaderDelay { get; }

    bool IsAuthorized { get; set; }

    string UserAgent { get; }

    IAuthorizationInfo GetAuthorizationInfo();
    void SetLoginInfo(string refreshToken, string authTokenId, string accessToken);
}

public interface IConnectionState
{
    bool IsConnected();
}
