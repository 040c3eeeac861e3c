using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Interfaces;
using IxraRia.DataAccess.Interfaces;
using StaticAppInfo = IxraRia.Configuration.ApplicationInfo.StaticAppInfo;

namespace IxraRia.Application;

/// <summary>
/// Builds the connection info the backend clients read: the application's name and version (the user agent),
/// the request time limits and the session's tokens.
/// </summary>
internal static class ConnectionInfoFactory
{
    private static readonly AppConfig DefaultAppConfig = new(
        requestTimeout: TimeSpan.FromMinutes(1),
        uploadTimeout: TimeSpan.FromMinutes(30),
        downloadTimeout: TimeSpan.FromMinutes(30),
        requestHeaderDelay: string.Empty);

    public static IConnectionInfo Create(IServiceProvider provider)
    {
        return new ConnectionInfo(
            StaticAppInfo.AppName,
            StaticAppInfo.AppVersion.ToString(3),
            DefaultAppConfig,
            provider.GetRequiredService<ISessionManagementService>(),
            provider.GetRequiredService<IAppStateProvider>());
    }
}
