using System.Globalization;
using Sentry;

namespace IxraRia.Common.Logging;

/// <summary>
/// Tags the Sentry scope with the signed-in user, so the events of a session can be told apart, and with the rendering mode.
/// </summary>
public static class SentryConfigurationExtension
{
    private const string FirmIdTag = "firm_id";
    private const string DomainTag = "domain";
    private const string RenderingModeTag = "rendering_mode";
    private const string RemoteSessionTag = "remote_session";

    public static void UpdateScopeInfo(long? userId, long? firmId, string? domain)
    {
        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser { Id = userId?.ToString(CultureInfo.InvariantCulture) };
            scope.SetTag(FirmIdTag, firmId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            scope.SetTag(DomainTag, domain ?? string.Empty);
        });
    }

    public static void ClearScopeInfo()
    {
        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser();
            scope.UnsetTag(FirmIdTag);
            scope.UnsetTag(DomainTag);
        });
    }

    /// <summary>Tags the events with the rendering mode the window runs on, and whether the session is a remote one.</summary>
    public static void SetRenderingInfo(string renderingMode, bool? isRemoteSession)
    {
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag(RenderingModeTag, renderingMode);
            scope.SetTag(RemoteSessionTag, isRemoteSession?.ToString(CultureInfo.InvariantCulture) ?? "unknown");
        });
    }
}
