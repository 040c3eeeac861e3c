/*
 * Exposes connection settings and session state to the data-access layer through IConnectionInfo
 * and IConnectionState. Timeouts and header delay are copied once from the application config.
 * Connectivity is read live from the app state, and authorization details are read from and
 * written to the session management service.
 */
using System;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application;

internal class ConnectionInfo : IConnectionInfo, IConnectionState
{
    private readonly ISessionManagementService _sessionManagementService;
    private readonly IAppStateProvider         _appState;
    
    internal ConnectionInfo(string appName, string appVersionString, ApplicationInfo.AppConfig appConfig,
                            ISessionManagementService sessionManagementService, IAppStateProvider appState)
    {
        AppVersionString     = appVersionString;
        AppName              = appName;
        RequestTimeout       = appConfig.RequestTimeout;
        UploadTimeout        = appConfig.UploadTimeout;
        DownloadTimeout      = appConfig.DownloadTimeout;
        RequestHeaderDelay   = appConfig.RequestHeaderDelay;
        // For example, an app named "App" at version "2.0" gets the agent "App v. 2.0".
        UserAgent            = AppName + " v. " + AppVersionString;
        _sessionManagementService = sessionManagementService;
        _appState                 = appState;
    }

    public string AppName { get; }
    public string AppVersionString { get; }
    public TimeSpan RequestTimeout { get; }
    public TimeSpan UploadTimeout { get; }
    public TimeSpan DownloadTimeout { get; }
    public string RequestHeaderDelay { get; }
    /// <summary>
    /// Nothing in this class reads or sets this flag.
    /// </summary>
    public bool IsAuthorized { get; set; }
    
    public string UserAgent { get; }

    /// <summary>
    /// This checks the current state on each call, and any network state except Offline counts as
    /// connected.
    /// </summary>
    public bool IsConnected() => _appState.CurrentState.NetworkState != NetworkState.Offline;
    
    public IAuthorizationInfo GetAuthorizationInfo()
    {
        return _sessionManagementService.GetAuthorizationInfo();
    }

    /// <summary>
    /// The tokens are forwarded in the same order to update the current session's stored auth info.
    /// </summary>
    public void SetLoginInfo(string refreshToken, string authTokenId, string accessToken)
    {
        _sessionManagementService.UpdateCurrentSessionAuthInfo(refreshToken, authTokenId, accessToken);
    }
}
