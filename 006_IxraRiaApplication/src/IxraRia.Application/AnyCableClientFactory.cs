using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Interfaces;
using IxraRia.DataAccess.Interfaces;
using IxraRia.DataAccess.Messaging;

namespace IxraRia.Application;

/// <summary>
/// Builds the web socket client of the backend's <c>/cable</c>: at the cable address the instance is given
/// (else the application address, else the client's default), secure unless that address is plain http.
/// </summary>
internal static class AnyCableClientFactory
{
    public static IAnyCableClient Create(IServiceProvider provider)
    {
        var setup = provider.GetRequiredService<IApplicationSetup>();
        var cableUrl = setup.BaseCableUrl ?? setup.BaseApplicationUrl;
        var useSecureSocket = cableUrl == null
                              || cableUrl.Scheme == Uri.UriSchemeHttps
                              || cableUrl.Scheme == Uri.UriSchemeWss;

        return new AnyCableClient(
            provider.GetRequiredService<IConnectionInfo>(),
            provider.GetRequiredService<IDataAccessWrapper>().GetAccessTokenRefresher(),
            cableUrl,
            useSecureSocket);
    }
}
